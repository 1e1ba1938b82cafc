// The mod's melee swing: an overlap attack on the model's hit box group between two fractions of the swing, with hit
// stop, a hop on hit, recoil, swing/hit effects and sounds, and an early exit so the next combo step can chain.
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Modules.BaseStates
{
    /// <summary>
    /// Builds one OverlapAttack in OnEnter, with damage, crit roll and hit box group fixed for the
    /// whole swing and the duration already divided by attack speed. FixedUpdate advances a
    /// stopwatch, fires the attack inside the window between the start and end fractions of
    /// duration, and on the authority leaves through SetNextState once the stopwatch reaches
    /// duration. A hit reported by Fire runs OnHitEnemyAuthority, which starts a hit stop that
    /// holds the motor still, stores its velocity and later restores it. The protected fields and
    /// virtual hooks let derived states retune or replace parts of the swing.
    /// </summary>
    public class BaseMeleeAttack : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        // The combo step, set by a stepped skill def before OnEnter.
        public int swingIndex;

        protected string hitboxGroupName = "SwordGroup";

        protected DamageTypeCombo damageType = DamageTypeCombo.GenericPrimary;
        protected float damageCoefficient = 3.5f;
        protected float procCoefficient = 1f;
        protected float pushForce = 300f;
        protected Vector3 bonusForce = Vector3.zero;
        protected float baseDuration = 1f;

        protected float attackStartPercentTime = 0.2f;
        protected float attackEndPercentTime = 0.4f;
        protected float earlyExitPercentTime = 0.4f;

        protected float hitStopDuration = 0.012f;
        protected float attackRecoil = 0.75f;
        protected float hitHopVelocity = 4f;

        protected string swingSoundString = "";
        protected string hitSoundString = "";
        protected string muzzleString = "SwingCenter";
        protected string playbackRateParam = "Slash.playbackRate";
        protected GameObject swingEffectPrefab;
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;

        public float duration;
        protected float stopwatch;
        protected Animator animator;
        protected bool inHitPause;

        protected OverlapAttack attack;
        private bool hasFired;
        private bool hasHopped;
        private float hitPauseTimer;
        private Vector3 storedVelocity;

        public override void OnEnter()
        {
            base.OnEnter();
            // With baseDuration 1 and attack speed 1.5, duration is about 0.667 s, so the default
            // window runs from about 0.133 s to 0.267 s.
            duration = baseDuration / attackSpeedStat;
            animator = GetModelAnimator();
            // Aim mode lasts half a second beyond the swing, so the body still faces the aim just
            // after the swing ends.
            StartAimMode(0.5f + duration, false);

            PlayAttackAnimation();

            attack = new OverlapAttack();
            attack.damageType = damageType;
            attack.attacker = gameObject;
            attack.inflictor = gameObject;
            attack.teamIndex = GetTeam();
            // Damage is computed once here, so later changes to damageStat during the swing do not
            // change it; for example, 3.5 × a damage of 12 gives 42.
            attack.damage = damageCoefficient * damageStat;
            attack.procCoefficient = procCoefficient;
            attack.hitEffectPrefab = hitEffectPrefab;
            attack.forceVector = bonusForce;
            attack.pushAwayForce = pushForce;
            attack.hitBoxGroup = FindModelHitBoxGroup(hitboxGroupName);
            // The crit is rolled once, so every hit of this swing shares the same crit result.
            attack.isCrit = RollCrit();
            attack.impactSound = impactSound;
        }

        // The model's hit box group of that name (SetupHitBoxGroup puts them on the model).
        protected HitBoxGroup FindModelHitBoxGroup(string groupName)
        {
            Transform modelTransform = GetModelTransform();
            if (!modelTransform) return null;
            foreach (HitBoxGroup group in modelTransform.GetComponents<HitBoxGroup>())
            {
                if (group.groupName == groupName) return group;
            }
            return null;
        }

        protected virtual void PlayAttackAnimation()
        {
            // Step 0 plays "Slash1", step 1 plays "Slash2", and so on; the playback rate parameter
            // is driven by duration.
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex), playbackRateParam, duration, 0.05f);
        }

        public override void OnExit()
        {
            // Leaving during a hit stop gives back the velocity saved at the hit, instead of the
            // zero forced on every step of the pause.
            if (inHitPause)
            {
                RemoveHitstop();
            }
            base.OnExit();
        }

        protected virtual void PlaySwingEffect()
        {
            if (swingEffectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, muzzleString, false);
            }
        }

        protected virtual void OnHitEnemyAuthority()
        {
            if (!string.IsNullOrEmpty(hitSoundString))
            {
                Util.PlaySound(hitSoundString, gameObject);
            }

            // The attack may report hits on several steps, but the hop is applied at most once per
            // swing.
            if (!hasHopped)
            {
                if (characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f)
                {
                    SmallHop(characterMotor, hitHopVelocity);
                }
                hasHopped = true;
            }

            ApplyHitstop();
        }

        protected void ApplyHitstop()
        {
            // Hits during a running pause neither extend the timer nor overwrite the stored
            // velocity with the zero velocity forced during the pause.
            if (!inHitPause && hitStopDuration > 0f)
            {
                storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
                // The pause shortens with attack speed: 0.012 / 1.5 gives 0.008 s.
                hitPauseTimer = hitStopDuration / attackSpeedStat;
                inHitPause = true;
            }
        }

        private void RemoveHitstop()
        {
            inHitPause = false;
            if (characterMotor)
            {
                characterMotor.velocity = storedVelocity;
            }
        }

        protected virtual void FireAttack()
        {
            if (isAuthority && attack != null && attack.Fire())
            {
                OnHitEnemyAuthority();
            }
        }

        protected virtual void EnterAttack()
        {
            // hasFired is set here so the swing sound, effect and recoil play once, even though
            // FireAttack runs on every step of the window.
            hasFired = true;
            if (!string.IsNullOrEmpty(swingSoundString))
            {
                Util.PlayAttackSpeedSound(swingSoundString, gameObject, attackSpeedStat);
            }
            PlaySwingEffect();

            if (isAuthority)
            {
                AddRecoil(-1f * attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            float deltaTime = Time.fixedDeltaTime;
            hitPauseTimer -= deltaTime;
            if (inHitPause && hitPauseTimer <= 0f)
            {
                RemoveHitstop();
            }

            // The stopwatch is frozen during a hit stop, so each pause delays the window end, the
            // early-exit point and the exit by the length of the pause.
            if (!inHitPause)
            {
                stopwatch += deltaTime;
            }
            else if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }

            // With duration 1 and the defaults, the window opens at 0.2 s and closes at 0.4 s of
            // stopwatch time.
            bool fireStarted = stopwatch >= duration * attackStartPercentTime;
            bool fireEnded = stopwatch >= duration * attackEndPercentTime;
            // Once the window opens the attack fires every step until it closes; a window shorter than one step
            // still fires once.
            if ((fireStarted && !fireEnded) || (fireStarted && fireEnded && !hasFired))
            {
                if (!hasFired)
                {
                    EnterAttack();
                }
                FireAttack();
            }

            // Only the authority changes state; other copies follow the state machine.
            if (stopwatch >= duration && isAuthority)
            {
                SetNextState();
            }
        }

        protected virtual void SetNextState()
        {
            outer.SetNextStateToMain();
        }

        // After the early-exit point anything (the next step of the combo included) may interrupt.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // With the defaults, the early-exit fraction equals the window end, so the swing
            // becomes interruptible as soon as it stops firing.
            if (stopwatch >= duration * earlyExitPercentTime)
            {
                return InterruptPriority.Any;
            }
            return InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is sent so remote copies play the same animation; OnDeserialize must read
            // it in the same order.
            writer.Write(swingIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swingIndex = reader.ReadInt32();
        }

        public void SetStep(int i)
        {
            swingIndex = i;
        }
    }
}
