// Stand-in for the host game's CharacterBody: base and level stats, RecalculateStats, buffs and timed buffs, links to its master and components, and the global body events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0u,
            IgnoreFallDamage = 1u,
            Mechanical = 2u,
            Masterless = 4u,
            ImmuneToGoo = 8u,
            ImmuneToExecutes = 16u,
            SprintAnyDirection = 32u,
            ResistantToAOE = 64u,
            HasBackstabPassive = 128u,
            HasBackstabImmunity = 256u,
            OverheatImmune = 512u,
            Void = 1024u,
            ImmuneToVoidDeath = 2048u,
            IgnoreItemUpdates = 4096u,
            Devotion = 8192u,
            IgnoreKnockback = 16384u,
            ImmuneToLava = 32768u,
            UsesAmbientLevel = 65536u
        }

        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
            internal BuffDef def;
            internal bool Is(BuffDef buffDef) => buffDef && (def ? def == buffDef : buffIndex == buffDef.buffIndex);
        }

        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        // ---- identity and presentation ----
        public string baseNameToken = "";
        public string subtitleNameToken = "";
        [NonSerialized] public BodyIndex bodyIndex = BodyIndex.None;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public bool hideCrosshair;
        public GameObject _defaultCrosshairPrefab;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType = new SerializableEntityStateType(typeof(EntityStates.Uninitialized));
        public Transform aimOriginTransform;
        public Transform coreTransform;
        [NonSerialized] public uint skinIndex;
        public bool autoCalculateLevelStats;
        public Vector3 overrideCoreTransform;
        public float spreadBloomDecayTime = 0.45f;
        public AnimationCurve spreadBloomCurve;
        public float bestFitRadius = 1f;
        public float bestFitActualRadius = 1f;

        // ---- base and per-level stats ----
        public float baseMaxHealth = 100f;
        public float baseRegen = 1f;
        public float baseMaxShield;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor;
        public float baseVisionDistance = float.PositiveInfinity;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public float levelMaxHealth = 30f;
        public float levelRegen = 0.2f;
        public float levelMaxShield;
        public float levelMoveSpeed;
        public float levelJumpPower;
        public float levelDamage = 2.4f;
        public float levelAttackSpeed;
        public float levelCrit;
        public float levelArmor;

        // ---- computed stats ----
        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float maxBarrier { get; set; }
        public float barrierDecayRate { get; set; }
        public float regen { get; set; }
        public float maxShield { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public int maxJumpCount { get; set; }
        public float maxJumpHeight { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float critMultiplier { get; set; } = 2f;
        public float armor { get; set; }
        public float visionDistance { get; set; } = float.PositiveInfinity;
        public float cursePenalty { get; set; } = 1f;
        [NonSerialized] public bool statsDirty = true;

        // ---- state ----
        [NonSerialized] public List<TimedBuff> timedBuffs = new List<TimedBuff>();
        readonly Dictionary<BuffDef, int> buffCounts = new Dictionary<BuffDef, int>();
        [NonSerialized] public int activeBuffsListCount;
        [NonSerialized] public BuffIndex[] activeBuffsList = new BuffIndex[0];
        [NonSerialized] public float aimTimer;
        [NonSerialized] public float spreadBloomInternal;
        [NonSerialized] public int multiKillCount;
        [NonSerialized] public GameObject currentVehicleObject;
        bool sprinting;
        GameObject masterObjectRef;
        CharacterMaster masterRef;
        bool started;
        bool healthInitialized;

        // ---- cached components ----
        [NonSerialized] public CharacterMotor characterMotor;
        [NonSerialized] public CharacterDirection characterDirection;
        [NonSerialized] public InputBankTest inputBank;
        [NonSerialized] public HealthComponent healthComponent;
        [NonSerialized] public SkillLocator skillLocator;
        [NonSerialized] public ModelLocator modelLocator;
        [NonSerialized] public TeamComponent teamComponent;
        [NonSerialized] public EquipmentSlot equipmentSlot;
        [NonSerialized] public SfxLocator sfxLocator;
        [NonSerialized] public Rigidbody rigidbody;
        [NonSerialized] public RigidbodyMotor rigidbodyMotor;
        [NonSerialized] public HurtBoxGroup hurtBoxGroup;
        [NonSerialized] public HurtBox mainHurtBox;
        [NonSerialized] public CharacterDeathBehavior characterDeathBehavior;

        public static event Action<CharacterBody> onBodyAwakeGlobal;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;
        public static event Action<CharacterBody> onRecalculateStatsModifiers;
        public event Action onInventoryChanged;
        public event Action onRecalculateStats;
        public event Action<CharacterBody, BuffIndex> onBuffAdded;

        public static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);

        // ---- links ----
        public GameObject masterObject
        {
            get => masterObjectRef;
            set
            {
                masterObjectRef = value;
                masterRef = value ? value.GetComponent<CharacterMaster>() : null;
                statsDirty = true;
            }
        }

        public CharacterMaster master
        {
            get
            {
                if (!masterRef && masterObjectRef) masterRef = masterObjectRef.GetComponent<CharacterMaster>();
                return masterRef;
            }
        }

        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isBoss => master && master.isBoss;
        public bool isElite => eliteBuffCount > 0;
        /// <summary>
        /// Always true in this stub. In the real class it depends on which peer has network
        /// authority over the body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool shouldAim => aimTimer > 0f && !isSprinting;
        public bool hasCloakBuff => HasBuffNamed("Cloak");
        public float spreadBloomAngle => spreadBloomCurve != null ? spreadBloomCurve.Evaluate(spreadBloomInternal) : spreadBloomInternal * 4f;
        public int eliteBuffCount
        {
            get
            {
                int n = 0;
                foreach (var kv in buffCounts) if (kv.Key && kv.Key.eliteDef && kv.Value > 0) n++;
                return n;
            }
        }

        public GameObject defaultCrosshairPrefab { get => _defaultCrosshairPrefab; set => _defaultCrosshairPrefab = value; }

        public bool isSprinting
        {
            get => sprinting;
            set
            {
                if (sprinting == value) return;
                sprinting = value;
                statsDirty = true;
                RecalculateStats();
            }
        }

        // without a core transform: the centre of the body's capsule
        public Vector3 corePosition => coreTransform ? coreTransform.position : GetComponent<CapsuleCollider>() is var cap && cap ? cap.transform.TransformPoint(cap.center) : transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * FootOffset();
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public float radius
        {
            get
            {
                var cap = GetComponent<CapsuleCollider>();
                if (cap) return cap.radius;
                var sphere = GetComponent<SphereCollider>();
                return sphere ? sphere.radius : bestFitRadius;
            }
        }

        internal float FootOffset()
        {
            var cap = GetComponent<CapsuleCollider>();
            if (cap) return Mathf.Max(0f, cap.height * 0.5f - cap.center.y);
            return 0f;
        }

        // ---- lifecycle ----
        void Awake()
        {
            started = false;
            healthInitialized = false;
            timedBuffs = new List<TimedBuff>();
            CacheComponents();
            try { onBodyAwakeGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        internal void CacheComponents()
        {
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            healthComponent = GetComponent<HealthComponent>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            teamComponent = GetComponent<TeamComponent>();
            equipmentSlot = GetComponent<EquipmentSlot>();
            sfxLocator = GetComponent<SfxLocator>();
            rigidbody = GetComponent<Rigidbody>();
            rigidbodyMotor = GetComponent<RigidbodyMotor>();
            characterDeathBehavior = GetComponent<CharacterDeathBehavior>();
            if (modelLocator && modelLocator.modelTransform)
            {
                hurtBoxGroup = modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
                if (hurtBoxGroup) mainHurtBox = hurtBoxGroup.mainHurtBox;
            }
        }

        void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        void OnDisable() => instancesList.Remove(this);

        void Start()
        {
            started = true;
            CacheComponents();
            if (master)
            {
                if (teamComponent) teamComponent.teamIndex = master.teamIndex;
                if (master.inventory) master.inventory.onInventoryChanged += OnInventoryChanged;
            }
            statsDirty = true;
            RecalculateStats();
            InitializeHealth();
            try { onBodyStartGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        internal void InitializeHealth()
        {
            if (healthInitialized || !healthComponent) return;
            healthInitialized = true;
            healthComponent.FillFromStats();
        }

        void OnDestroy()
        {
            instancesList.Remove(this);
            var inv = master ? master.inventory : null;
            if (inv) inv.onInventoryChanged -= OnInventoryChanged;
            if (started)
            {
                try { onBodyDestroyGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        void OnInventoryChanged()
        {
            statsDirty = true;
            RecalculateStats();
            try { onInventoryChanged?.Invoke(); } catch (Exception e) { EngineLoop.LogException(e); }
            try { onBodyInventoryChangedGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer -= dt;
            if (spreadBloomInternal > 0f)
                spreadBloomInternal = Mathf.Max(0f, spreadBloomInternal - dt / Mathf.Max(0.01f, spreadBloomDecayTime));
            UpdateTimedBuffs(dt);
            if (statsDirty) RecalculateStats();
        }

        void UpdateTimedBuffs(float dt)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (i >= timedBuffs.Count) continue;
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(t.def ? t.def : Def(t.buffIndex));
                }
            }
        }

        // ---- stats ----
        public void MarkAllStatsDirty() => statsDirty = true;

        public void RecalculateStats() => On.RoR2.CharacterBody.Invoke_RecalculateStats(s => s.RecalculateStatsCore(), this);

        /// <summary>
        /// Only the seven items and few named buffs below feed the stats here. The real method
        /// applies many more items, buffs and elite effects.
        /// </summary>
        void RecalculateStatsCore()
        {
            statsDirty = false;
            float oldMaxHealth = maxHealth, oldMaxShield = maxShield;
            level = ComputeLevel();
            float lm = level - 1f;
            var inv = inventory;

            int feathers = ItemCount(inv, "Feather");
            int hoofs = ItemCount(inv, "Hoof");
            int alienHeads = ItemCount(inv, "AlienHead");
            int magazines = ItemCount(inv, "SecondarySkillMagazine");
            int specialMagazines = ItemCount(inv, "EquipmentMagazineVoid");
            int syringes = ItemCount(inv, "Syringe");
            int glasses = ItemCount(inv, "CritGlasses");

            maxHealth = baseMaxHealth + levelMaxHealth * lm;
            maxShield = baseMaxShield + levelMaxShield * lm;
            regen = baseRegen + levelRegen * lm;
            float speedMult = 1f + 0.14f * hoofs;
            float speedDiv = 1f;
            if (HasBuffNamed("Slow50")) speedDiv += 0.5f;
            if (HasBuffNamed("Slow60")) speedDiv += 0.6f;
            if (HasBuffNamed("Slow80")) speedDiv += 0.8f;
            if (HasBuffNamed("Cripple")) speedDiv += 1f;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lm) * speedMult / speedDiv;
            if (HasBuffNamed("Nullified") || HasBuffNamed("Entangle")) moveSpeed = 0f;
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lm;
            maxJumpCount = baseJumpCount + feathers;
            damage = baseDamage + levelDamage * lm;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lm) * (1f + 0.15f * syringes);
            crit = baseCrit + levelCrit * lm + 10f * glasses;
            armor = baseArmor + levelArmor * lm;
            if (HasBuffNamed("Pulverized")) armor -= 60f;
            if (HasBuffNamed("ArmorBoost")) armor += 100f;
            critMultiplier = 2f;
            // Reset to 1, and only an onRecalculateStatsModifiers handler can raise it. The real
            // class adds to it from the body's permanent curse buff stacks.
            cursePenalty = 1f;
            visionDistance = baseVisionDistance;

            try { onRecalculateStatsModifiers?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }

            maxHealth /= Mathf.Max(1f, cursePenalty);
            maxShield /= Mathf.Max(1f, cursePenalty);
            if (maxHealth < 1f && baseMaxHealth > 0f) maxHealth = 1f;
            maxBarrier = maxHealth + maxShield;
            barrierDecayRate = maxBarrier / 30f;
            if (attackSpeed < 0.01f) attackSpeed = 0.01f;
            if (moveSpeed < 0f) moveSpeed = 0f;
            if (maxJumpCount < 0) maxJumpCount = 0;
            float g = Mathf.Abs(Physics.gravity.y);
            maxJumpHeight = g > 0f ? jumpPower * jumpPower / (2f * g) : 0f;

            if (skillLocator)
            {
                float scale = Mathf.Pow(0.75f, alienHeads);
                foreach (var skill in skillLocator.allSkills)
                {
                    if (!skill) continue;
                    bool special = skill == skillLocator.special;
                    skill.cooldownScale = scale * (special && specialMagazines > 0 ? 0.67f : 1f);
                    skill.bonusStockFromBody = skill == skillLocator.secondary ? magazines : special ? specialMagazines : 0;
                    skill.RecalculateValues();
                }
            }

            if (healthComponent && healthInitialized) healthComponent.OnMaxHealthChanged(oldMaxHealth, maxHealth, oldMaxShield, maxShield);
            try { onRecalculateStats?.Invoke(); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        float ComputeLevel()
        {
            var team = teamComponent ? teamComponent.teamIndex : master ? master.teamIndex : TeamIndex.None;
            if (team >= 0 && team < TeamIndex.Count && TeamManager.instance) return Mathf.Max(1f, TeamManager.instance.GetTeamLevel(team));
            return 1f;
        }

        static int ItemCount(Inventory inv, string itemName)
        {
            if (!inv) return 0;
            var idx = ItemCatalog.FindItemIndex(itemName);
            return idx == ItemIndex.None ? 0 : inv.GetItemCount(idx);
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);

        // ---- buffs ----
        internal bool HasBuffNamed(string buffName)
        {
            foreach (var kv in buffCounts)
            {
                if (kv.Value <= 0 || !kv.Key) continue;
                var n = kv.Key.name;
                if (n == buffName || n == "bd" + buffName) return true;
            }
            return false;
        }

        static BuffDef Def(BuffIndex buffIndex) => BuffCatalog.GetBuffDef(buffIndex);

        public int GetBuffCount(BuffDef buffDef) => buffDef != null && buffCounts.TryGetValue(buffDef, out var c) ? c : 0;
        public int GetBuffCount(BuffIndex buffType) => GetBuffCount(Def(buffType));
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount) => SetBuffCount(Def(buffType), newCount);

        public void SetBuffCount(BuffDef buffDef, int newCount)
        {
            if (buffDef == null) return;
            if (!buffDef.canStack && newCount > 1) newCount = 1;
            int old = GetBuffCount(buffDef);
            if (old == newCount) return;
            if (newCount <= 0) buffCounts.Remove(buffDef);
            else buffCounts[buffDef] = newCount;
            RebuildActiveBuffs();
            statsDirty = true;
            if (newCount > old) onBuffAdded?.Invoke(this, buffDef.buffIndex);
            RecalculateStats();
        }

        void RebuildActiveBuffs()
        {
            var list = new List<BuffIndex>();
            foreach (var kv in buffCounts) if (kv.Value > 0 && kv.Key) list.Add(kv.Key.buffIndex);
            activeBuffsList = list.ToArray();
            activeBuffsListCount = activeBuffsList.Length;
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef == null) return;
            SetBuffCount(buffDef, GetBuffCount(buffDef) + 1);
        }

        public void AddBuff(BuffIndex buffType) => AddBuff(Def(buffType));

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef == null) return;
            int c = GetBuffCount(buffDef);
            if (c > 0) SetBuffCount(buffDef, c - 1);
        }

        public void RemoveBuff(BuffIndex buffType) => RemoveBuff(Def(buffType));
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (buffDef == null) return;
            if (!buffDef.canStack)
            {
                foreach (var t in timedBuffs)
                {
                    if (!t.Is(buffDef)) continue;
                    if (t.timer < duration) { t.timer = duration; t.totalDuration = duration; }
                    if (!HasBuff(buffDef)) AddBuff(buffDef);
                    return;
                }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, def = buffDef, timer = duration, totalDuration = duration });
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (buffDef == null) return;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (i >= timedBuffs.Count || !timedBuffs[i].Is(buffDef)) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffDef);
            }
        }

        // ---- combat and misc ----
        public void SetAimTimer(float duration) => aimTimer = duration;

        public void AddSpreadBloom(float value) => spreadBloomInternal = Mathf.Clamp01(spreadBloomInternal + value);

        public void OnDeathStart()
        {
            statsDirty = false;
        }

        public string GetDisplayName()
        {
            var s = Language.GetString(baseNameToken);
            return string.IsNullOrEmpty(s) ? name : s;
        }

        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            T behavior = GetComponent<T>();
            if (stack > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                    behavior.stack = stack;
                    behavior.enabled = true;
                }
                else behavior.stack = stack;
                return behavior;
            }
            if (behavior) Destroy(behavior);
            return null;
        }

        // Puts the loadout's variants into the skill slots and takes its skin, as a spawn with this loadout does.
        public void SetLoadoutServer(Loadout loadout)
        {
            var index = bodyIndex != BodyIndex.None ? bodyIndex : BodyCatalog.FindBodyIndex(this);
            if (loadout == null || index == BodyIndex.None) return;
            var slots = GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var family = slots[i].skillFamily;
                if (!family || family.variants == null || family.variants.Length == 0) continue;
                var v = loadout.bodyLoadoutManager.GetSkillVariant(index, i);
                if (v < family.variants.Length && family.variants[v].skillDef) slots[i].SetBaseSkill(family.variants[v].skillDef);
            }
            skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(index);
            var model = modelLocator ? modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins && skins.currentSkinIndex >= 0) skins.ApplySkin((int)skinIndex);
        }
    }

}
