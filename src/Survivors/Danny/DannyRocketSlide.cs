/*
 * Runs a grounded slide. On entry it boosts the incoming speed. Each authority tick it steers
 * toward move input, decays speed and writes the motor velocity. It ends on leaving sprint or
 * ground, timeout, low speed, getting stuck, a jump, or an outside impulse. The body driver is
 * flagged as sliding for the state's lifetime, and the loop cue started here is stopped in OnExit.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyRocketSlide : GenericCharacterMain
    {
        public Vector3 Direction;
        public float EntrySpeed;
        DannyBodyDriver driver;
        DannyJetpack audio;
        uint slideAudio;
        float speed, blocked;
        float impulseEpoch;
        Vector3 slidePreviousPosition;

        public override void OnEnter()
        {
            base.OnEnter();
            driver = GetComponent<DannyBodyDriver>();
            if (driver)
            {
                driver.Sliding = true;
                // Snapshot of the driver's impulse deadline at entry; FixedUpdate compares against
                // it to notice an impulse that arrived mid-slide.
                impulseEpoch = driver.ExternalImpulseUntil;
            }
            audio = GetComponent<DannyJetpack>();
            if (audio) { audio.PlayOneShot("danny_slide_enter_01"); slideAudio = audio.PlayCue("danny_slide_lp_01"); }
            // Flattened so the slide stays horizontal; a purely vertical input leaves a zero
            // vector here.
            Direction = Vector3.ProjectOnPlane(Direction, Vector3.up).normalized;
            speed = MelriTro.Runtime.DannySlideRules.EntrySpeed(EntrySpeed, DannyTuning.SlideMultiplier, DannyTuning.SlideBonus);
            slidePreviousPosition = transform.position;
            Log.Message("DANNY_SLIDE_ENTER: incoming=" + EntrySpeed + ", boosted=" + speed);
            if (isAuthority) ApplyVelocity();
        }

        void ApplyVelocity()
        {
            // moveDirection is scaled against walk speed so the motor's own steering targets the
            // slide speed; the 0.1 floor avoids dividing by a zero walkSpeed.
            characterMotor.moveDirection = Direction * (speed / Mathf.Max(0.1f, characterMotor.walkSpeed));
            var velocity = Direction * speed;
            // On stable ground the velocity is laid along the slope and renormalized so its size
            // stays at speed; in the air the current vertical speed is kept so gravity still acts.
            if (characterMotor.Motor.GroundingStatus.IsStableOnGround)
                velocity = Vector3.ProjectOnPlane(velocity, characterMotor.Motor.GroundingStatus.GroundNormal).normalized * speed;
            else
                velocity.y = characterMotor.velocity.y;
            characterMotor.velocity = velocity;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // A later deadline than the snapshot means something else pushed the body, so the
            // slide yields rather than overwrite that velocity.
            if (driver && driver.ExternalImpulseUntil > impulseEpoch + 0.001f)
            {
                outer.SetNextStateToMain();
                return;
            }
            // Speed cutoff example: with moveSpeedStat 7 it is max(10, 10.15) = 10.15, so the
            // slide ends once decayed speed falls to that.
            if (!characterBody.healthComponent.alive || !inputBank.sprint.down || !characterMotor.isGrounded ||
                fixedAge >= DannyTuning.SlideDuration || speed <= Mathf.Max(10f, moveSpeedStat * 1.45f))
            {
                outer.SetNextStateToMain();
                return;
            }
            if (inputBank.jump.justPressed)
            {
                characterMotor.Motor.ForceUnground();
                characterMotor.velocity = Direction * speed + Vector3.up * characterBody.jumpPower;
                outer.SetNextStateToMain();
                return;
            }

            var desired = Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up);
            if (desired.sqrMagnitude > 0.01f)
                Direction = Vector3.RotateTowards(Direction, desired.normalized,
                    DannyTuning.SlideSteering * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f).normalized;

            var progress = Vector3.ProjectOnPlane(transform.position - slidePreviousPosition, Vector3.up).magnitude;
            // After a 0.15 s grace, a tick covering under a fifth of the expected distance adds to
            // the timer and a normal tick resets it; e.g. speed 30 with a 0.02 s step expects 0.6
            // units, so less than 0.12 counts as blocked.
            blocked = fixedAge > 0.15f && progress < speed * Time.fixedDeltaTime * 0.2f ? blocked + Time.fixedDeltaTime : 0f;
            slidePreviousPosition = transform.position;
            if (blocked > 0.12f)
            {
                outer.SetNextStateToMain();
                return;
            }

            speed = Mathf.MoveTowards(speed, 0f, DannyTuning.SlideDeceleration * Time.fixedDeltaTime);
            ApplyVelocity();
            if (characterDirection) characterDirection.forward = Direction;
        }

        public override void OnExit()
        {
            if (audio) { audio.StopCue(slideAudio); audio.PlayOneShot("danny_slide_exit_01"); }
            // Cleared so the scaled slide moveDirection stops driving the motor once the state
            // ends.
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (driver) driver.Sliding = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        /// <summary>
        /// Direction and EntrySpeed travel with the state so remote copies start from the
        /// authority's values; OnDeserialize must read in this same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Direction);
            writer.Write(EntrySpeed);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Direction = reader.ReadVector3();
            EntrySpeed = reader.ReadSingle();
        }
    }
}
