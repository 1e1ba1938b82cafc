/*
 * Dodge roll. The authority picks the direction. Each physics tick sets the velocity along it, at
 * a speed that eases from 5x to 2.5x move speed over 0.5 s. The direction is serialized so the
 * other clients roll the same way, and the server grants the buffs.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // The template's dodge roll: a short burst along the input direction that slows from the initial to the final
    // speed, with brief invincibility and the armour buff afterwards (HenryBuffs.armorBuff, +300 armour).
    public class Roll : BaseSkillState
    {
        public static float duration = 0.5f;
        public static float initialSpeedCoefficient = 5f;
        public static float finalSpeedCoefficient = 2.5f;

        public static string dodgeSoundString = "HenryRoll";
        public static float dodgeFOV = 90f;

        private float rollSpeed;
        private Vector3 forwardDirection;
        private Vector3 previousPosition;

        public override void OnEnter()
        {
            base.OnEnter();

            if (isAuthority && inputBank && characterDirection)
            {
                // A zero move vector makes the body roll the way it faces.
                forwardDirection = (inputBank.moveVector == Vector3.zero ? characterDirection.forward : inputBank.moveVector).normalized;
            }

            RecalculateRollSpeed();

            if (characterMotor && characterDirection)
            {
                characterMotor.velocity.y = 0f;
                characterMotor.velocity = forwardDirection * rollSpeed;
            }

            Vector3 velocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            // Placing previousPosition one velocity step behind means the first FixedUpdate sees
            // movement along the roll, so steering starts at once.
            previousPosition = transform.position - velocity;

            PlayAnimation("FullBody, Override", "Roll", "Roll.playbackRate", duration);
            Util.PlaySound(dodgeSoundString, gameObject);

            if (NetworkServer.active && characterBody)
            {
                // With duration 0.5, the armour lasts 1.5 s and the invincibility 0.25 s.
                characterBody.AddTimedBuff(HenryBuffs.armorBuff, 3f * duration);
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f * duration);
            }
        }

        private void RecalculateRollSpeed()
        {
            // Lerp clamps t to the range 0 to 1. With move speed 7, fixedAge 0 gives 35, fixedAge
            // 0.25 gives 26.25, and anything from 0.5 on stays at 17.5.
            rollSpeed = moveSpeedStat * Mathf.Lerp(initialSpeedCoefficient, finalSpeedCoefficient, fixedAge / duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            RecalculateRollSpeed();

            if (characterDirection)
            {
                characterDirection.forward = forwardDirection;
            }
            if (cameraTargetParams)
            {
                cameraTargetParams.fovOverride = Mathf.Lerp(dodgeFOV, 60f, fixedAge / duration);
            }

            // This is the actual displacement since the last tick. When a wall blocks the roll, it
            // points sideways, its dot with forwardDirection shrinks and the speed drops with it.
            // The Max keeps the roll from ever pushing backward.
            Vector3 moved = (transform.position - previousPosition).normalized;
            if (characterMotor && characterDirection && moved != Vector3.zero)
            {
                Vector3 vector = moved * rollSpeed;
                float speed = Mathf.Max(Vector3.Dot(vector, forwardDirection), 0f);
                vector = forwardDirection * speed;
                vector.y = 0f;
                characterMotor.velocity = vector;
            }
            previousPosition = transform.position;

            // Only the authority leaves the state; the other copies follow it.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (cameraTargetParams)
            {
                cameraTargetParams.fovOverride = -1f;
            }
            base.OnExit();
            if (characterMotor)
            {
                characterMotor.disableAirControlUntilCollision = false;
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Only the authority computes forwardDirection in OnEnter, so it is sent to the other
            // copies of the state.
            writer.Write(forwardDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            forwardDirection = reader.ReadVector3();
        }
    }
}
