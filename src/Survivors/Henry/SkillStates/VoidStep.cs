/*
 * Blinks the body up to 18 m horizontally. The authority picks the destination and exit velocity,
 * teleports, and serializes both vectors; other peers read them in OnDeserialize. The model's
 * invisibility count is raised on enter and lowered on exit. The server grants 0.45 s of hidden
 * invincibility, and FixedUpdate holds the exit velocity until 0.18 s pass.
 */
using EntityStates;
using EvriNia.Modules;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    public class VoidStep : BaseSkillState
    {
        public static float duration = 0.18f;
        public static float blinkDistance = 18f;

        private Vector3 destination;
        private Vector3 startPosition;
        private CharacterModel characterModel;
        private Vector3 exitVelocity;

        public override void OnEnter()
        {
            base.OnEnter();

            // Captured before the teleport so the first flash plays where the body left from.
            startPosition = characterBody.footPosition;
            bool grounded = characterMotor && characterMotor.isGrounded;
            if (isAuthority)
            {
                destination = FindSafeDestination(grounded);
                exitVelocity = GetExitVelocity(grounded);
            }
            PlayBlinkFlash(startPosition);
            characterModel = GetModelTransform() ? GetModelTransform().GetComponent<CharacterModel>() : null;

            // The buff is applied only on the server and outlasts the 0.18 s state.
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.45f);
            if (isAuthority) ApplyTeleport(grounded);

            // Must stay paired with the decrement in OnExit, or the model stays hidden.
            if (characterModel) characterModel.invisibilityCount++;
            PlayBlinkFlash(destination);

            HenryAssets.PlaySkillSound(HenryAssets.voidStepSoundEvent, characterBody.corePosition, characterBody);
        }

        public override void OnExit()
        {
            if (characterModel) characterModel.invisibilityCount--;
            base.OnExit();
        }

        /// <summary>
        /// The write order must match OnDeserialize: destination, then exit velocity.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(destination);
            writer.Write(exitVelocity);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            destination = reader.ReadVector3();
            exitVelocity = reader.ReadVector3();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Reapplied every tick; grounded blinks hold zero velocity, airborne ones keep
            // horizontal speed.
            if (characterMotor && isAuthority)
                characterMotor.velocity = exitVelocity;

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }

        private void ApplyTeleport(bool grounded)
        {
            TeleportHelper.TeleportBody(characterBody, destination);
            if (characterMotor) characterMotor.velocity = exitVelocity;
        }

        private Vector3 GetExitVelocity(bool grounded)
        {
            Vector3 horizontalDirection = GetHorizontalDirection();
            if (grounded) return Vector3.zero;
            // Horizontal only, at least 10; a move speed of 7 gives 10, and 14 gives 14.
            return horizontalDirection * Mathf.Max(moveSpeedStat, 10f);
        }

        private void PlayBlinkFlash(Vector3 position)
        {
            if (!HenryAssets.voidStepEffect) return;
            // Every peer runs OnEnter and plays its own flash, so none transmits it.
            EffectManager.SimpleEffect(InvokerSkinEffects.ForBody(HenryAssets.voidStepEffect, characterBody), position + Vector3.up, Quaternion.identity, false);
        }

        /// <summary>
        /// Sweeps a 0.45 radius sphere 18 m from torso height. On a hit it stops 0.9 m short of the
        /// hit point; for example, a wall 10 m ahead yields about 9.1 m. Airborne blinks keep the
        /// starting foot height.
        /// </summary>
        private Vector3 FindSafeDestination(bool grounded)
        {
            Vector3 origin = characterBody.footPosition;
            Vector3 direction = GetHorizontalDirection();
            int world = LayerIndex.world.mask;
            float radius = 0.45f;
            float torsoHeight = 1.1f;
            Vector3 start = origin + Vector3.up * torsoHeight;
            Vector3 destination = start + direction * blinkDistance;
            if (Physics.SphereCast(start, radius, direction, out RaycastHit hit, blinkDistance, world, QueryTriggerInteraction.Ignore))
            {
                destination = hit.point - direction * (radius + 0.45f);
                destination.y = start.y;
            }

            if (!grounded)
            {
                return new Vector3(destination.x, origin.y, destination.z);
            }

            Vector3 center = new Vector3(destination.x, origin.y + 3.5f, destination.z);
            // Starting 3.5 m above the feet and travelling 8 m, the probe reaches about 4.5 m
            // below them; ground found lands the body 0.2 m above it.
            if (Physics.SphereCast(center, radius, Vector3.down, out RaycastHit ground, 8f, world, QueryTriggerInteraction.Ignore))
            {
                return ground.point + Vector3.up * 0.2f;
            }

            return new Vector3(destination.x, origin.y, destination.z);
        }

        /// <summary>
        /// Prefers move input above 0.05 squared magnitude, then facing, then transform forward,
        /// flattened. If the fallback also flattens to zero, the result is zero and the blink has
        /// no horizontal reach.
        /// </summary>
        private Vector3 GetHorizontalDirection()
        {
            Vector3 direction;
            if (inputBank && inputBank.moveVector.sqrMagnitude > 0.05f) direction = inputBank.moveVector;
            else if (characterDirection) direction = characterDirection.forward;
            else direction = transform.forward;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = transform.forward;
                direction.y = 0f;
            }
            return direction.normalized;
        }
    }
}
