/*
 * Turns a landing after an armed launch into a slide. ArmLaunch opens an 8 second window. The
 * landing callback records the horizontal landing velocity if the entry rules pass. The next
 * authority FixedUpdate rechecks alive, sprint, ground and main state, then switches the Body
 * state machine to DannyRocketSlide.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannySlideController : MonoBehaviour
    {
        CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        EntityStateMachine machine;
        float armedUntil;
        bool wasAirborne;
        Vector3 pendingVelocity;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            // Only the state machine named Body is checked and switched.
            machine = System.Linq.Enumerable.FirstOrDefault<EntityStateMachine>(GetComponents<EntityStateMachine>(), s => s.customName == "Body");
            motor.onHitGroundAuthority += OnLanding;
            gameObject.AddComponent<DannySlideTrail>();
        }

        public void ArmLaunch()
        {
            armedUntil = Time.time + 8f;
            wasAirborne = false;
            pendingVelocity = Vector3.zero;
        }

        void OnLanding(ref CharacterMotor.HitGroundInfo hit)
        {
            // wasAirborne ignores landing events that fire before the body has left the ground
            // since arming.
            if (!body.hasEffectiveAuthority || armedUntil <= 0f || Time.time > armedUntil || !wasAirborne) return;
            // Disarmed by the first qualifying landing, whether or not a slide follows.
            armedUntil = 0f;
            if (machine && machine.state is GenericCharacterMain &&
                MelriTro.Runtime.DannySlideRules.CanEnter(hit.velocity, input.moveVector, input.sprint.down,
                    Mathf.Max(DannyTuning.SlideMinimum, body.moveSpeed * 1.25f)))
                pendingVelocity = Vector3.ProjectOnPlane(hit.velocity, Vector3.up);
        }

        void FixedUpdate()
        {
            if (!body.hasEffectiveAuthority) return;
            if (armedUntil > 0f && !motor.isGrounded) wasAirborne = true;
            // A pending speed under 1 unit/s (squared magnitude below 1) counts as nothing
            // pending.
            if (pendingVelocity.sqrMagnitude < 1f) return;

            var velocity = pendingVelocity;
            pendingVelocity = Vector3.zero;

            if (body.healthComponent.alive && input.sprint.down && motor.isGrounded && machine.state is GenericCharacterMain)
                machine.SetNextState(new DannyRocketSlide { Direction = velocity.normalized, EntrySpeed = velocity.magnitude });
        }

        void OnDisable()
        {
            // Clearing both here keeps a stale arm or pending slide from firing after the
            // component is re-enabled.
            armedUntil = 0f;
            pendingVelocity = Vector3.zero;
        }

        void OnDestroy()
        {
            if (motor) motor.onHitGroundAuthority -= OnLanding;
        }
    }
}
