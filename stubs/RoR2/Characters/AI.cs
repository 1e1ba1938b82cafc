// Stand-in for the host game's monster/ally AI (BaseAI choosing an enemy and an AISkillDriver and writing the body's inputs) and MasterSummon (spawning a master on the network with its body for a summoner).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public RoR2.Skills.SkillDef requiredSkill;
        public bool requireSkillReady;
        public bool requireEquipmentReady;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresAimTarget;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public bool ignoreNodeGraph;
        public bool shouldSprint;
        public bool shouldFireEquipment;
        public ButtonPressType buttonPressType;
        public float driverUpdateTimerOverride = -1f;
        public bool resetCurrentEnemyOnNextDriverSelection;
        public bool noRepeat;
        public AISkillDriver nextHighPriorityOverride;
        public bool disableBuddyCheck;
        [NonSerialized] public int timesSelected;

        public float minDistanceSqr => minDistance * minDistance;
        public float maxDistanceSqr => maxDistance * maxDistance;
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            readonly BaseAI owner;
            GameObject _gameObject;
            public HurtBox bestHurtBox;
            public Vector3? lastKnownBullseyePosition;

            public Target(BaseAI owner) => this.owner = owner;

            public GameObject gameObject
            {
                get => _gameObject;
                set
                {
                    if (_gameObject == value) return;
                    _gameObject = value;
                    characterBody = value ? value.GetComponent<CharacterBody>() : null;
                    healthComponent = value ? value.GetComponent<HealthComponent>() : null;
                    bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
                }
            }

            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }

            public bool GetBullseyePosition(out Vector3 position)
            {
                if (characterBody) { position = characterBody.corePosition; return true; }
                if (_gameObject) { position = _gameObject.transform.position; return true; }
                position = Vector3.zero;
                return false;
            }

            public void Reset() => gameObject = null;
        }

        public struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
            public Target target;
            public Target aimTarget;
            public float separationSqrMagnitude;
        }

        public struct BodyInputs
        {
            public Vector3 desiredAimDirection;
            public Vector3 moveVector;
            public bool pressSprint;
            public bool pressJump;
            public bool pressSkill1;
            public bool pressSkill2;
            public bool pressSkill3;
            public bool pressSkill4;
            public bool pressActivateEquipment;
        }

        public bool fullVision;
        public bool neverRetaliateFriendlies;
        public float enemyAttentionDuration = 5f;
        public EntityStates.SerializableEntityStateType scanState;
        public bool isHealer;
        public float enemyAttention;
        public float aimVectorDampTime = 0.2f;
        public float aimVectorMaxSpeed = 360f;
        [NonSerialized] public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        [NonSerialized] public SkillDriverEvaluation skillDriverEvaluation;
        [NonSerialized] public BodyInputs bodyInputs;
        [NonSerialized] public bool hasAimConfirmation;
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public CharacterBody body;
        [NonSerialized] public Transform bodyTransform;
        [NonSerialized] public InputBankTest bodyInputBank;
        [NonSerialized] public CharacterMotor bodyCharacterMotor;
        [NonSerialized] public HealthComponent bodyHealthComponent;
        [NonSerialized] public SkillLocator bodySkillLocator;
        [NonSerialized] public EntityStateMachine stateMachine;
        float skillDriverUpdateTimer;
        float targetRefreshTimer;
        Target _currentEnemy;
        Target _leader;
        Target _customTarget;
        Target _buddy;
        bool tapToggle;

        public static readonly List<BaseAI> instancesList = new List<BaseAI>();

        public Target currentEnemy => _currentEnemy ??= new Target(this);
        public Target leader => _leader ??= new Target(this);
        public Target customTarget => _customTarget ??= new Target(this);
        public Target buddy => _buddy ??= new Target(this);

        void Awake()
        {
            _currentEnemy = _leader = _customTarget = _buddy = null;
            body = null;
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
            stateMachine = GetComponent<EntityStateMachine>();
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() => instancesList.Remove(this);

        void Start()
        {
            if (master && master.GetBody() && !body) OnBodyStart(master.GetBody());
        }

        public virtual void OnBodyStart(CharacterBody newBody)
        {
            body = newBody;
            bodyTransform = newBody ? newBody.transform : null;
            bodyInputBank = newBody ? newBody.GetComponent<InputBankTest>() : null;
            bodyCharacterMotor = newBody ? newBody.GetComponent<CharacterMotor>() : null;
            bodyHealthComponent = newBody ? newBody.GetComponent<HealthComponent>() : null;
            bodySkillLocator = newBody ? newBody.GetComponent<SkillLocator>() : null;
            skillDriverUpdateTimer = 0f;
            if (bodyInputBank) bodyInputs.desiredAimDirection = bodyInputBank.aimDirection;
        }

        public virtual void OnBodyDeath(CharacterBody characterBody)
        {
            body = null;
            bodyInputBank = null;
        }

        void FixedUpdate() => ManagedFixedUpdate(Time.fixedDeltaTime);

        public void ManagedFixedUpdate(float deltaTime) =>
            On.RoR2.CharacterAI.BaseAI.Invoke_ManagedFixedUpdate((s, dt) => s.ManagedFixedUpdateCore(dt), this, deltaTime);

        void ManagedFixedUpdateCore(float deltaTime)
        {
            if (!body && master && master.GetBody()) OnBodyStart(master.GetBody());
            if (!body || !bodyHealthComponent || !bodyHealthComponent.alive) return;
            enemyAttention -= deltaTime;
            targetRefreshTimer -= deltaTime;
            UpdateLeader();
            if (currentEnemy.gameObject && (!currentEnemy.healthComponent || !currentEnemy.healthComponent.alive)) currentEnemy.gameObject = null;
            if (targetRefreshTimer <= 0f)
            {
                targetRefreshTimer = 0.5f;
                if (enemyAttention <= 0f || !currentEnemy.gameObject) currentEnemy.gameObject = FindEnemy()?.gameObject;
            }
            skillDriverUpdateTimer -= deltaTime;
            if (skillDriverUpdateTimer <= 0f)
            {
                skillDriverEvaluation = EvaluateSkillDrivers();
                var d = skillDriverEvaluation.dominantSkillDriver;
                skillDriverUpdateTimer = d && d.driverUpdateTimerOverride >= 0f ? d.driverUpdateTimerOverride : UnityEngine.Random.Range(0.166f, 0.2f);
                if (d) d.timesSelected++;
            }
            UpdateBodyInputs();
            SendInputs();
        }

        void UpdateLeader()
        {
            var own = master ? master.minionOwnership : null;
            var ownerBody = own && own.ownerMaster ? own.ownerMaster.GetBody() : null;
            leader.gameObject = ownerBody ? ownerBody.gameObject : null;
        }

        public void ForceAcquireNearestEnemyIfNoCurrentEnemy()
        {
            if (!currentEnemy.gameObject) currentEnemy.gameObject = FindEnemy()?.gameObject;
        }

        /// <summary>
        /// Unlike the real class, enemies are picked by straight-line distance alone: there is no
        /// line-of-sight test, and a fixed 200 m limit stands in for the body's visionDistance.
        /// </summary>
        CharacterBody FindEnemy()
        {
            if (!body) return null;
            var myTeam = body.teamComponent ? body.teamComponent.teamIndex : master ? master.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestD = float.PositiveInfinity;
            foreach (var other in CharacterBody.instancesList)
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) continue;
                var t = other.teamComponent ? other.teamComponent.teamIndex : TeamIndex.None;
                if (t == myTeam || t == TeamIndex.Neutral && myTeam != TeamIndex.None) continue;
                float dd = (other.corePosition - body.corePosition).sqrMagnitude;
                if (!fullVision && dd > 200f * 200f) continue;
                if (dd < bestD) { bestD = dd; best = other; }
            }
            return best;
        }

        Target TargetFor(AISkillDriver.TargetType type)
        {
            switch (type)
            {
                case AISkillDriver.TargetType.CurrentLeader: return leader;
                case AISkillDriver.TargetType.Custom: return customTarget;
                case AISkillDriver.TargetType.NearestFriendlyInSkillRange: return buddy;
                default: return currentEnemy;
            }
        }

        /// <summary>
        /// Several driver fields are never read here, though the real evaluation checks them:
        /// requireEquipmentReady, selectionRequiresTargetLoS, selectionRequiresAimTarget,
        /// activationRequiresTargetLoS and nextHighPriorityOverride.
        /// </summary>
        public virtual SkillDriverEvaluation EvaluateSkillDrivers()
        {
            var result = new SkillDriverEvaluation();
            if (skillDrivers == null || skillDrivers.Length == 0) skillDrivers = GetComponents<AISkillDriver>();
            float healthFraction = bodyHealthComponent ? bodyHealthComponent.combinedHealthFraction : 1f;
            foreach (var d in skillDrivers)
            {
                if (!d || !d.enabled) continue;
                if (d.noRepeat && skillDriverEvaluation.dominantSkillDriver == d) continue;
                if (d.maxTimesSelected >= 0 && d.timesSelected >= d.maxTimesSelected) continue;
                if (healthFraction < d.minUserHealthFraction || healthFraction > d.maxUserHealthFraction) continue;
                if (d.selectionRequiresOnGround && bodyCharacterMotor && !bodyCharacterMotor.isGrounded) continue;
                var target = TargetFor(d.moveTargetType);
                if (d.moveTargetType != AISkillDriver.TargetType.CurrentEnemy || target.gameObject || d.minDistance > 0f || !float.IsPositiveInfinity(d.maxDistance))
                {
                    if (!target.gameObject && d.moveTargetType != AISkillDriver.TargetType.CurrentEnemy) continue;
                }
                float sep = float.PositiveInfinity;
                if (target.gameObject && target.GetBullseyePosition(out var p)) sep = (p - body.corePosition).sqrMagnitude;
                if (target.gameObject)
                {
                    if (sep < d.minDistanceSqr || sep > d.maxDistanceSqr) continue;
                    var th = target.healthComponent;
                    float tf = th ? th.combinedHealthFraction : 1f;
                    if (tf < d.minTargetHealthFraction || tf > d.maxTargetHealthFraction) continue;
                }
                else if (d.minDistance > 0f || !float.IsPositiveInfinity(d.maxDistance)) continue;
                if (d.skillSlot != SkillSlot.None && bodySkillLocator)
                {
                    var skill = bodySkillLocator.GetSkill(d.skillSlot);
                    if (!skill) continue;
                    if (d.requiredSkill && skill.skillDef != d.requiredSkill) continue;
                    if (d.requireSkillReady && !skill.IsReady()) continue;
                }
                result.dominantSkillDriver = d;
                result.target = target;
                result.aimTarget = d.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy : d.aimType == AISkillDriver.AimType.AtCurrentLeader ? leader : target;
                result.separationSqrMagnitude = sep;
                if (d.resetCurrentEnemyOnNextDriverSelection) currentEnemy.gameObject = null;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Movement points straight at the target in the horizontal plane. The real class follows a
        /// node-graph path instead, so ignoreNodeGraph has no effect here, and pressJump is never
        /// set.
        /// </summary>
        void UpdateBodyInputs()
        {
            bodyInputs = new BodyInputs { desiredAimDirection = bodyInputs.desiredAimDirection };
            var d = skillDriverEvaluation.dominantSkillDriver;
            if (!d) return;
            var target = skillDriverEvaluation.target;
            Vector3 toTarget = Vector3.zero;
            if (target != null && target.gameObject && target.GetBullseyePosition(out var tp)) toTarget = tp - body.corePosition;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            Vector3 dir = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.zero;
            switch (d.movementType)
            {
                case AISkillDriver.MovementType.ChaseMoveTarget: bodyInputs.moveVector = dir * d.moveInputScale; break;
                case AISkillDriver.MovementType.FleeMoveTarget: bodyInputs.moveVector = -dir * d.moveInputScale; break;
                case AISkillDriver.MovementType.StrafeMovetarget: bodyInputs.moveVector = Vector3.Cross(Vector3.up, dir) * d.moveInputScale; break;
            }
            var aimTarget = skillDriverEvaluation.aimTarget;
            if (d.aimType == AISkillDriver.AimType.MoveDirection && bodyInputs.moveVector.sqrMagnitude > 0f) bodyInputs.desiredAimDirection = bodyInputs.moveVector.normalized;
            else if (d.aimType != AISkillDriver.AimType.None && aimTarget != null && aimTarget.GetBullseyePosition(out var ap))
            {
                var v = ap - (body.inputBank ? body.inputBank.aimOrigin : body.corePosition);
                if (v.sqrMagnitude > 1e-4f) bodyInputs.desiredAimDirection = v.normalized;
            }
            bodyInputs.pressSprint = d.shouldSprint;
            bodyInputs.pressActivateEquipment = d.shouldFireEquipment;
            bool press = d.buttonPressType == AISkillDriver.ButtonPressType.Hold || d.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous && (tapToggle = !tapToggle);
            switch (d.skillSlot)
            {
                case SkillSlot.Primary: bodyInputs.pressSkill1 = press; break;
                case SkillSlot.Secondary: bodyInputs.pressSkill2 = press; break;
                case SkillSlot.Utility: bodyInputs.pressSkill3 = press; break;
                case SkillSlot.Special: bodyInputs.pressSkill4 = press; break;
            }
        }

        void SendInputs()
        {
            if (!bodyInputBank) return;
            bodyInputBank.skill1.PushState(bodyInputs.pressSkill1);
            bodyInputBank.skill2.PushState(bodyInputs.pressSkill2);
            bodyInputBank.skill3.PushState(bodyInputs.pressSkill3);
            bodyInputBank.skill4.PushState(bodyInputs.pressSkill4);
            bodyInputBank.jump.PushState(bodyInputs.pressJump);
            bodyInputBank.sprint.PushState(bodyInputs.pressSprint);
            bodyInputBank.activateEquipment.PushState(bodyInputs.pressActivateEquipment);
            bodyInputBank.moveVector = bodyInputs.moveVector;
            if (bodyInputs.desiredAimDirection.sqrMagnitude > 0f) bodyInputBank.aimDirection = bodyInputs.desiredAimDirection;
            if (body) body.isSprinting = bodyInputs.pressSprint && bodyInputs.moveVector.sqrMagnitude > 0.01f;
        }
    }

}

namespace RoR2
{
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;
        public bool useAmbientLevel;
        public Loadout loadout;
        public Action<CharacterMaster> preSpawnSetupCallback;
        public EquipmentIndex[] inventorySetupCallbackEquipment;

        public static event Action<MasterSummonReport> onServerMasterSummonGlobal;

        public struct MasterSummonReport
        {
            public CharacterMaster summonMasterInstance;
            public CharacterMaster leaderMasterInstance;
            public CharacterBody summonBodyInstance;
        }

        /// <summary>
        /// Unlike the real method, the team's character limit is never checked, so
        /// ignoreTeamMemberLimit has no effect.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            var summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            TeamIndex team = teamIndexOverride ?? (summonerBody && summonerBody.teamComponent ? summonerBody.teamComponent.teamIndex : TeamIndex.Neutral);
            var masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            masterObject.SetActive(true);
            var master = masterObject.GetComponent<CharacterMaster>();
            if (!master)
            {
                UnityEngine.Object.Destroy(masterObject);
                return null;
            }
            master.teamIndex = team;
            if (summonerBody && summonerBody.master)
            {
                var own = master.minionOwnership ? master.minionOwnership : masterObject.AddComponent<MinionOwnership>();
                own.SetOwner(summonerBody.master);
            }
            if (inventoryToCopy && master.inventory)
            {
                if (inventoryItemCopyFilter != null) master.inventory.CopyItemsFrom(inventoryToCopy, inventoryItemCopyFilter);
                else master.inventory.CopyItemsFrom(inventoryToCopy);
                master.inventory.CopyEquipmentFrom(inventoryToCopy);
            }
            if (loadout != null) master.SetLoadoutServer(loadout);
            try { preSpawnSetupCallback?.Invoke(master); } catch (Exception e) { EngineLoop.LogException(e); }
            if (UnityEngine.Networking.NetworkServer.active) UnityEngine.Networking.NetworkServer.Spawn(masterObject);
            var body = master.SpawnBody(position, rotation);
            if (body && summonerBody && summonerBody.master)
            {
                var ai = masterObject.GetComponent<RoR2.CharacterAI.BaseAI>();
                if (ai) ai.leader.gameObject = summonerBody.gameObject;
            }
            try
            {
                onServerMasterSummonGlobal?.Invoke(new MasterSummonReport
                {
                    summonMasterInstance = master,
                    leaderMasterInstance = summonerBody ? summonerBody.master : null,
                    summonBodyInstance = body
                });
            }
            catch (Exception e) { EngineLoop.LogException(e); }
            return master;
        }
    }
}
