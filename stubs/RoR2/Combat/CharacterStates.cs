// Stand-in for the host game's generic character states: main movement/skill state, death, projectile firing base.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class BaseCharacterMain : BaseState
    {
        public bool useRootMotion;
        public Animator modelAnimator { get; private set; }

        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
        }
    }

    public class GenericCharacterMain : BaseCharacterMain
    {
        public Vector3 moveVector = Vector3.zero;
        public Vector3 aimDirection = Vector3.forward;
        public bool jumpInputReceived;
        public bool sprintInputReceived;
        public AimAnimator aimAnimator;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            if (model) aimAnimator = model.GetComponent<AimAnimator>();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            if (!inputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
        }

        public virtual void HandleMovements()
        {
            if (useRootMotion) return;
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (rigidbodyMotor) rigidbodyMotor.moveVector = moveVector;
            if (characterDirection)
            {
                if (characterBody && characterBody.shouldAim)
                {
                    var flat = new Vector3(aimDirection.x, 0f, aimDirection.z);
                    if (flat.sqrMagnitude > 0f) characterDirection.moveVector = flat.normalized;
                }
                else characterDirection.moveVector = moveVector;
            }
            if (characterBody)
            {
                bool sprinting = sprintInputReceived && moveVector.sqrMagnitude > 0.01f;
                characterBody.isSprinting = sprinting;
                if (!sprinting) sprintInputReceived = false;
            }
            ProcessJump();
        }

        public virtual void ProcessJump() => On.EntityStates.GenericCharacterMain.Invoke_ProcessJump(s => s.ProcessJumpCore(), this);

        void ProcessJumpCore()
        {
            if (!jumpInputReceived || !characterBody || !characterMotor) return;
            jumpInputReceived = false;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            ApplyJumpVelocity(characterMotor, characterBody, 1f, 1f, false);
            characterMotor.jumpCount++;
        }

        /// <summary>
        /// The vault argument is never read in this stub.
        /// </summary>
        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            var velocity = characterMotor.velocity;
            var move = characterMotor.moveDirection * characterBody.moveSpeed * horizontalBonus;
            if (horizontalBonus != 1f) { velocity.x = move.x; velocity.z = move.z; }
            velocity.y = characterBody.jumpPower * verticalBonus;
            characterMotor.velocity = velocity;
            characterMotor.Motor.ForceUnground();
        }

        public virtual void PerformInputs()
        {
            if (!isAuthority || !inputBank || !skillLocator) return;
            HandleSkill(skillLocator.primary, inputBank.skill1);
            HandleSkill(skillLocator.secondary, inputBank.skill2);
            HandleSkill(skillLocator.utility, inputBank.skill3);
            HandleSkill(skillLocator.special, inputBank.skill4);
        }

        static void HandleSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !button.down) return;
            if (skill.mustKeyPress && !button.justPressed) return;
            skill.ExecuteIfReady();
        }

        public override void OnExit()
        {
            base.OnExit();
        }
    }

    /// <summary>
    /// In this stub the state only plays the death sound and animation and then destroys the model
    /// and body on a timer. maxFallDuration, minTimeToKeepBodyForNetworkMessages and
    /// voidDeathEffect are never read. In the game, the death state uses them to handle bodies that
    /// are still falling and void deaths.
    /// </summary>
    public class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 1f;
        public static float hardCutoffDuration = 10f;
        public static float maxFallDuration = 4f;
        public static float minTimeToKeepBodyForNetworkMessages = 0.5f;
        public static GameObject voidDeathEffect;
        protected Transform cachedModelTransform { get; private set; }
        protected bool isPlayerDeath { get; private set; }
        public virtual bool shouldAutoDestroy => true;
        bool bodyMarkedForDestruction;

        public override void OnEnter()
        {
            base.OnEnter();
            cachedModelTransform = modelLocator ? modelLocator.modelTransform : null;
            isPlayerDeath = characterBody && characterBody.master && characterBody.master.GetComponent<PlayerCharacterMasterController>();
            PlayDeathSound();
            PlayDeathAnimation();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = characterDirection.forward;
        }

        public virtual void PlayDeathSound()
        {
            if (sfxLocator && !string.IsNullOrEmpty(sfxLocator.deathSound)) Util.PlaySound(sfxLocator.deathSound, gameObject);
        }

        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            var animator = GetModelAnimator();
            if (animator) PlayCrossfadeOnAnimator(animator, "Body", "Death", crossfadeDuration);
        }

        protected void DestroyModel()
        {
            if (cachedModelTransform)
            {
                Destroy(cachedModelTransform.gameObject);
                cachedModelTransform = null;
            }
        }

        protected void DestroyBodyAsapServer()
        {
            if (NetworkServer.active && gameObject && !bodyMarkedForDestruction)
            {
                bodyMarkedForDestruction = true;
                Destroy(gameObject);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!NetworkServer.active) return;
            // With the defaults, shouldAutoDestroy true and bodyPreservationDuration 1, the body
            // goes one second after entering. A subclass that returns false still loses it at 10
            // seconds through hardCutoffDuration.
            if ((shouldAutoDestroy && fixedAge >= bodyPreservationDuration) || fixedAge >= hardCutoffDuration)
            {
                OnPreDestroyBodyServer();
                DestroyModel();
                DestroyBodyAsapServer();
            }
        }

        protected virtual void OnPreDestroyBodyServer() { }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class GenericProjectileBaseState : BaseState
    {
        public GameObject effectPrefab;
        public GameObject projectilePrefab;
        public float damageCoefficient;
        public float force;
        public float minSpread;
        public float maxSpread;
        public float baseDuration = 2f;
        public float recoilAmplitude = 1f;
        public string attackSoundString = "";
        public float projectilePitchBonus;
        public float baseDelayBeforeFiringProjectile;
        public string targetMuzzle = "";
        public float bloom;
        protected float stopwatch;
        protected float duration;
        protected float delayBeforeFiringProjectile;
        protected bool firedProjectile;

        public override void OnEnter()
        {
            base.OnEnter();
            stopwatch = 0f;
            duration = baseDuration / attackSpeedStat;
            delayBeforeFiringProjectile = baseDelayBeforeFiringProjectile / attackSpeedStat;
            if (characterBody) characterBody.SetAimTimer(duration + 2f);
            if (!string.IsNullOrEmpty(attackSoundString)) Util.PlaySound(attackSoundString, gameObject);
            PlayAnimation(duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= delayBeforeFiringProjectile && !firedProjectile)
            {
                firedProjectile = true;
                FireProjectile();
                DoFireEffects();
            }
            if (stopwatch >= duration && isAuthority) outer.SetNextStateToMain();
        }

        protected virtual void FireProjectile()
        {
            if (!isAuthority) return;
            var aimRay = ModifyProjectileAimRay(GetAimRay());
            aimRay.direction = Util.ApplySpread(aimRay.direction, minSpread, maxSpread, 1f, 1f, 0f, projectilePitchBonus);
            var info = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = aimRay.origin,
                rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
                force = force,
                crit = RollCrit()
            };
            ModifyProjectileInfo(ref info);
            ProjectileManager.instance.FireProjectile(info);
        }

        protected virtual Ray ModifyProjectileAimRay(Ray aimRay) => aimRay;

        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) { }

        protected virtual void DoFireEffects()
        {
            AddRecoil(-2f * recoilAmplitude, -3f * recoilAmplitude, -1f * recoilAmplitude, 1f * recoilAmplitude);
            if (effectPrefab) EffectManager.SimpleMuzzleFlash(effectPrefab, gameObject, targetMuzzle, false);
            if (characterBody) characterBody.AddSpreadBloom(bloom);
        }

        public virtual void PlayAnimation(float duration) { }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace RoR2
{
    /// <summary>
    /// The stub only holds the inspector settings and has no behaviour, so no aim pitch or yaw ever
    /// reaches the model's animator. The game's AimAnimator drives the model's aim pose from these
    /// ranges each frame.
    /// </summary>
    public class AimAnimator : MonoBehaviour
    {
        public bool fullYaw;
        public float pitchRangeMax = 90f;
        public float pitchRangeMin = -90f;
        public float yawRangeMax = 90f;
        public float yawRangeMin = -90f;
        public float giveupDuration = 5f;
        public float raisedApproachSpeed = 720f;
        public float loweredApproachSpeed = 360f;
        public float smoothTime = 0.1f;
        public bool enableAimWeight;
        public bool UseTransformedAimVector;
        public InputBankTest inputBank;
        public CharacterDirection directionComponent;
    }
}
