// Stand-in for the host game's skills: SkillDef/SteppedSkillDef/SkillFamily, the GenericSkill slot (stock, recharge, overrides, activation) and SkillLocator.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData
        {
        }

        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool attackSpeedBuffsRestockSpeed;
        public float attackSpeedBuffsRestockSpeed_Multiplier = 1f;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCooldownBlockedUntilManuallyReset;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool triggeredByPressRelease;
        public bool autoHandleLuminousShot = true;
        public bool hideStockCount;
        public bool suppressSkillActivation;
        public int skillIndex = -1;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => skillNameToken;
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        protected bool IsStateMachineLocked(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            if (!machine) return false;
            return !machine.CanInterruptState(interruptPriority);
        }

        public virtual bool CanExecute(GenericSkill skillSlot) => IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() && !IsStateMachineLocked(skillSlot);

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityState.Instantiate(activationState);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = InstantiateNextState(skillSlot);
            if (state == null || !skillSlot.stateMachine) return;
            if (!skillSlot.stateMachine.SetInterruptState(state, interruptPriority)) return;
            if (cancelSprintingOnActivation && skillSlot.characterBody && !forceSprintDuringState) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
        }

        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
        }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
        public bool resetStepsOnIdle;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            var data = skillSlot.skillInstanceData as InstanceData;
            if (state is IStepSetter setter && data != null) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                data.step++;
                if (data.step >= stepCount) data.step = 0;
            }
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (skillSlot.skillInstanceData is InstanceData data && skillSlot.CanExecute() && skillSlot.stateMachine && skillSlot.stateMachine.IsInMainState())
            {
                graceTimers.TryGetValue(skillSlot, out float t);
                t += deltaTime;
                if (t >= stepGraceDuration) { data.step = 0; t = 0f; }
                graceTimers[skillSlot] = t;
            }
            else graceTimers[skillSlot] = 0f;
        }

        readonly Dictionary<GenericSkill, float> graceTimers = new Dictionary<GenericSkill, float>();
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public string unlockableName;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public int catalogIndex = -1;

        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Replacement,
            Contextual,
            Network
        }

        struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName = "";
        public SkillFamily _skillFamily;
        public bool hideInCharacterSelect;
        public string loadoutTitleToken = "";
        [NonSerialized] public SkillDef baseSkill;
        [NonSerialized] public SkillDef skillDef;
        [NonSerialized] public SkillDef.BaseSkillInstanceData skillInstanceData;
        [NonSerialized] public int stock;
        [NonSerialized] public float rechargeStopwatch;
        [NonSerialized] public int maxStock = 1;
        [NonSerialized] public float finalRechargeInterval;
        [NonSerialized] public int bonusStockFromBody;
        [NonSerialized] public float cooldownScale = 1f;
        [NonSerialized] public float flatCooldownReduction;
        [NonSerialized] public float temporaryCooldownPenalty;
        [NonSerialized] public bool isCooldownBlocked;
        [NonSerialized] EntityStateMachine _stateMachine;
        [NonSerialized] CharacterBody _characterBody;
        [NonSerialized] List<SkillOverride> overrides = new List<SkillOverride>();
        bool initialized;

        public event Action<GenericSkill> onSkillChanged;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;

        public CharacterBody characterBody
        {
            get
            {
                if (!_characterBody) _characterBody = GetComponent<CharacterBody>();
                return _characterBody;
            }
        }

        public EntityStateMachine stateMachine
        {
            get
            {
                if (!_stateMachine && skillDef) _stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
                return _stateMachine;
            }
            set => _stateMachine = value;
        }

        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;
        public float baseRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;
        public int rechargeStock => skillDef ? skillDef.GetRechargeStock(this) : 1;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool beginSkillCooldownOnSkillEnd => skillDef && skillDef.beginSkillCooldownOnSkillEnd;
        public SerializableEntityStateType activationState => skillDef ? skillDef.activationState : default;
        public float cooldownRemaining => stock >= maxStock || finalRechargeInterval <= 0f ? 0f : finalRechargeInterval - rechargeStopwatch;

        void Awake()
        {
            overrides = new List<SkillOverride>();
            skillDef = null;
            skillInstanceData = null;
            baseSkill = null;
            _stateMachine = null;
            _characterBody = null;
            initialized = false;
            EnsureInitialized();
        }

        void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            if (!baseSkill) baseSkill = defaultSkillDef;
            if (!skillDef && baseSkill) AssignSkill(baseSkill);
        }

        void Start()
        {
            EnsureInitialized();
            RecalculateValues();
            stock = maxStock;
        }

        void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        void OnDestroy()
        {
            if (skillDef) skillDef.OnUnassigned(this);
        }

        SkillDef CurrentSkillDef()
        {
            SkillDef best = baseSkill;
            var bestPriority = (SkillOverridePriority)(-1);
            foreach (var o in overrides)
                if (o.priority > bestPriority) { best = o.skillDef; bestPriority = o.priority; }
            return best;
        }

        void AssignSkill(SkillDef newSkillDef)
        {
            if (skillDef == newSkillDef) return;
            if (skillDef)
            {
                try { skillDef.OnUnassigned(this); }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
            skillInstanceData = null;
            skillDef = newSkillDef;
            _stateMachine = null;
            if (skillDef)
            {
                _stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
                try { skillInstanceData = skillDef.OnAssigned(this); }
                catch (Exception e) { EngineLoop.LogException(e); }
                RecalculateValues();
                if (skillDef.fullRestockOnAssign) stock = maxStock;
                if (skillDef.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
            }
            onSkillChanged?.Invoke(this);
        }

        void RefreshSkill() => AssignSkill(CurrentSkillDef());

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            initialized = true;
            baseSkill = newSkillDef;
            RefreshSkill();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (var o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            EnsureInitialized();
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            RefreshSkill();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            for (int i = overrides.Count - 1; i >= 0; i--)
                if (overrides[i].source == source && overrides[i].skillDef == skillDef && overrides[i].priority == priority)
                {
                    overrides.RemoveAt(i);
                    RefreshSkill();
                    return;
                }
        }

        public void RecalculateMaxStock()
        {
            maxStock = (skillDef ? skillDef.GetMaxStock(this) : 1) + bonusStockFromBody;
        }

        public void RecalculateFinalRechargeInterval()
        {
            float interval = baseRechargeInterval;
            finalRechargeInterval = Mathf.Min(interval, Mathf.Max(0.5f, interval * cooldownScale - flatCooldownReduction)) + temporaryCooldownPenalty;
        }

        public void RecalculateValues()
        {
            RecalculateMaxStock();
            RecalculateFinalRechargeInterval();
        }

        public void RunRecharge(float dt)
        {
            RecalculateFinalRechargeInterval();
            if (stock >= maxStock || isCooldownBlocked) return;
            if (beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null && stateMachine.state.GetType() == activationState.stateType) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                RestockSteplike();
            }
        }

        void RestockSteplike()
        {
            rechargeStopwatch -= finalRechargeInterval;
            if (rechargeStopwatch < 0f || finalRechargeInterval <= 0f) rechargeStopwatch = 0f;
            stock = Mathf.Min(stock + rechargeStock, maxStock);
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public void Reset()
        {
            rechargeStopwatch = 0f;
            stock = maxStock;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        public void OnExecute()
        {
            if (!skillDef) return;
            skillDef.OnExecute(this);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        [NonSerialized] GenericSkill[] _allSkills;

        public GenericSkill[] allSkills
        {
            get
            {
                _allSkills = GetComponents<GenericSkill>();
                return _allSkills;
            }
        }

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}
