// Stand-in for the host game's entity states: the state base classes run by EntityStateMachine, with the body's components and stats.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] string _typeName;

        public SerializableEntityStateType(Type stateType)
        {
            _typeName = stateType?.AssemblyQualifiedName ?? "";
        }

        public SerializableEntityStateType(string typeName)
        {
            _typeName = "";
            this.typeName = typeName;
        }

        public string typeName
        {
            get => _typeName ?? "";
            set => _typeName = FindType(value)?.AssemblyQualifiedName ?? value ?? "";
        }

        public Type stateType
        {
            get => string.IsNullOrEmpty(_typeName) ? null : FindType(_typeName);
        }

        static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var t = Type.GetType(name, false);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = asm.GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public EntityState() { }

        public static EntityState Instantiate(SerializableEntityStateType serializableStateType) => Instantiate(serializableStateType.stateType);

        public static EntityState Instantiate(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType) || stateType.IsAbstract) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected CommonComponentCache commonComponents => outer ? outer.commonComponents : default;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => commonComponents.characterBody;
        public HealthComponent healthComponent => commonComponents.healthComponent;
        public CharacterMotor characterMotor => commonComponents.characterMotor;
        public CharacterDirection characterDirection => commonComponents.characterDirection;
        public InputBankTest inputBank => commonComponents.inputBank;
        public SkillLocator skillLocator => commonComponents.skillLocator;
        public ModelLocator modelLocator => commonComponents.modelLocator;
        public RigidbodyMotor rigidbodyMotor => commonComponents.rigidbodyMotor;
        public TeamComponent teamComponent => commonComponents.teamComponent;
        public SfxLocator sfxLocator => commonComponents.sfxLocator;
        public CameraTargetParams cameraTargetParams => commonComponents.cameraTargetParams;
        public bool isAuthority => Util.HasEffectiveAuthority(outer ? outer.networkIdentity : null);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void ModifyNextState(EntityState nextState) { }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        public Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        public ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        public Transform FindModelChild(string childName)
        {
            var locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public virtual Ray GetAimRay()
        {
            if (inputBank) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return transform ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        public void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);

        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction != Vector3.zero)
            {
                var flat = new Vector3(aimRay.direction.x, 0f, aimRay.direction.z);
                if (flat.sqrMagnitude > 0f)
                {
                    characterDirection.moveVector = flat.normalized;
                    if (snap) characterDirection.forward = flat.normalized;
                }
            }
            if (characterBody) characterBody.SetAimTimer(duration);
        }

        protected static void PlayAnimationOnAnimator(Animator animator, string layerName, string animationStateName)
        {
            if (!animator) return;
            animator.Play(animationStateName, animator.GetLayerIndex(layerName), 0f);
        }

        /// <summary>
        /// The duration is ignored here: the playback-rate parameter is set to 1 and left there,
        /// while the game then sets it so that the clip lasts duration.
        /// </summary>
        protected static void PlayAnimationOnAnimator(Animator animator, string layerName, string animationStateName, string playbackRateParam, float duration, float normalizedTime = 0f)
        {
            if (!animator) return;
            animator.speed = 1f;
            if (!string.IsNullOrEmpty(playbackRateParam)) animator.SetFloat(playbackRateParam, 1f);
            animator.Play(animationStateName, animator.GetLayerIndex(layerName), normalizedTime);
        }

        protected static void PlayCrossfadeOnAnimator(Animator animator, string layerName, string animationStateName, float crossfadeDuration)
        {
            if (!animator) return;
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }

        /// <summary>
        /// The duration is ignored here as well, and the rate parameter stays at 1, unlike the
        /// game, which rescales it to fit duration once the crossfade starts.
        /// </summary>
        protected static void PlayCrossfadeOnAnimator(Animator animator, string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            if (!animator) return;
            if (!string.IsNullOrEmpty(playbackRateParam)) animator.SetFloat(playbackRateParam, 1f);
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }

        public void PlayAnimation(string layerName, string animationStateName) => PlayAnimationOnAnimator(GetModelAnimator(), layerName, animationStateName);
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float normalizedTime = 0f) => PlayAnimationOnAnimator(GetModelAnimator(), layerName, animationStateName, playbackRateParam, duration, normalizedTime);
        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) => PlayCrossfadeOnAnimator(GetModelAnimator(), layerName, animationStateName, crossfadeDuration);
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) => PlayCrossfadeOnAnimator(GetModelAnimator(), layerName, animationStateName, playbackRateParam, duration, crossfadeDuration);
    }

    public class BaseState : EntityState
    {
        public float damageStat;
        public float attackSpeedStat = 1f;
        public float critStat;
        public float moveSpeedStat;
        public float armorStat;
        public float sprintSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (body)
            {
                damageStat = body.damage;
                attackSpeedStat = body.attackSpeed;
                critStat = body.crit;
                moveSpeedStat = body.moveSpeed;
                armorStat = body.armor;
            }
        }

        public bool RollCrit() => characterBody ? Util.CheckRoll(critStat, characterBody.master) : false;

        public void SmallHop(CharacterMotor motor, float smallHopVelocity)
        {
            if (!motor) return;
            motor.velocity = new Vector3(motor.velocity.x, Mathf.Max(motor.velocity.y, smallHopVelocity), motor.velocity.z);
        }

        /// <summary>
        /// This stub only stores the rolled values in lastRecoil, whereas the game's version passes
        /// the recoil on to the camera target params.
        /// </summary>
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
            lastRecoil = new Vector2(UnityEngine.Random.Range(verticalMin, verticalMax), UnityEngine.Random.Range(horizontalMin, horizontalMax));
        }

        public Vector2 lastRecoil;

        public HitBoxGroup FindHitBoxGroup(string groupName)
        {
            var model = GetModelTransform();
            if (!model) return null;
            foreach (var group in model.GetComponents<HitBoxGroup>())
                if (group.groupName == groupName) return group;
            foreach (var group in model.GetComponentsInChildren<HitBoxGroup>(true))
                if (group.groupName == groupName) return group;
            return null;
        }

        public OverlapAttack InitMeleeOverlap(float damageCoefficient, GameObject hitEffectPrefab, Transform modelTransform, string hitboxGroupName)
        {
            var attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                hitEffectPrefab = hitEffectPrefab,
                isCrit = RollCrit()
            };
            if (modelTransform)
                foreach (var group in modelTransform.GetComponentsInChildren<HitBoxGroup>(true))
                    if (group.groupName == hitboxGroupName) { attack.hitBoxGroup = group; break; }
            return attack;
        }

        /// <summary>
        /// The stub fires on every call and ignores animator and mecanimHitboxActiveParameter; the
        /// game's version fires only while that animator float is above a small threshold, and
        /// otherwise returns false without firing.
        /// </summary>
        public bool FireMeleeOverlap(OverlapAttack attack, Animator animator, string mecanimHitboxActiveParameter, float forceMagnitude, bool calculateForceVector = true)
        {
            if (calculateForceVector) attack.forceVector = GetAimRay().direction * forceMagnitude;
            return attack.Fire();
        }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState
    {
    }

    public class Uninitialized : EntityState
    {
    }

    public class SpawnTeleporterState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.5f && isAuthority) outer.SetNextStateToMain();
        }
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration = 0.35f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= freezeDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
