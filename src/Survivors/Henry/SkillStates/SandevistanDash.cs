/*
 * Runs a dash in three phases along one fixed direction: 0.09 s held still, 0.28 s at nine times
 * move speed, then 0.38 s sliding to a stop, 0.75 s in all. OnEnter picks the direction and plays
 * cues; on the server it also grants brief invulnerability plus the slow-motion and sandevistan
 * buffs. FixedUpdate steps through the phases by fixedAge. The dashing and stopping flags make
 * each phase's one-time animation and effects fire once. Only the authority ends the state.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Sandevistan dash: a short windup held in place, then a dash so fast it leaves a
    // trail of after-images, then a quick slide to a stop.
    public class SandevistanDash : BaseSkillState
    {
        public static float windup = 0.09f;
        public static float dashTime = 0.28f;
        public static float stopTime = 0.38f;   // time spent sliding to a stop after the dash
        public static int afterimages = 3;

        private Vector3 dir;
        private float dashSpeed;
        private int imagesSpawned;
        private bool dashing;
        private bool stopping;

        public override void OnEnter()
        {
            base.OnEnter();

            if (isAuthority && (bool)inputBank && (bool)characterDirection)
                dir = inputBank.moveVector == Vector3.zero ? characterDirection.forward : inputBank.moveVector;
            dir.y = 0f;
            // The direction is flattened first. If almost nothing is left, as with a zero or unset
            // dir, the body's transform forward is used.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            // At move speed 7 this is 63 units/s, about 17.6 units over the dash.
            dashSpeed = moveSpeedStat * 9f;

            // a short jitter on the model through the windup
            var model = GetModelTransform();
            if ((bool)model)
            {
                var jitter = model.gameObject.AddComponent<Components.KingJitter>();
                jitter.duration = windup;
                jitter.amount = 0.05f;
            }

            // the sandevistan cue, with red sparks while cyberpsycho is on
            KingAudio.Play(KingAudio.SandeEnter, gameObject, 0.75f, 1.0f);
            if (characterBody.HasBuff(KingBuffs.cyberpsycho))
                KingAssets.Local(KingAssets.redSparks, characterBody.corePosition, Quaternion.identity, 1.2f);

            // screen effects for the player; invulnerability through the dash itself
            // and the sandevistan buff on the server
            if (isAuthority && characterBody.isPlayerControlled)
            {
                Components.KingScreenFX.Chromatic(windup + dashTime + 0.1f);
                Components.KingScreenFX.Sandevistan(6f);
            }
            if (NetworkServer.active)
            {
                // Invulnerability lasts 0.09 + 0.28 + 0.05 = 0.42 s, just past the dash but not
                // through the slide.
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, windup + dashTime + 0.05f);
                // the slow-down runs for the buff's lifetime
                KingSlowMo.Apply(characterBody, 6f, 120f);
                characterBody.AddTimedBuff(KingBuffs.sandevistan, 6f);
            }

            // hold in place during the windup
            if ((bool)characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if ((bool)characterDirection) characterDirection.forward = dir;

            // Velocity is zeroed every windup tick so the body stays put, and the return keeps the
            // dash from starting early.
            if (fixedAge < windup)
            {
                if ((bool)characterMotor) characterMotor.velocity = Vector3.zero;
                return;
            }

            float t = fixedAge - windup;

            // dashing makes the lean animation, sound and air-control release happen once, on the
            // first tick after the windup.
            if (!dashing)
            {
                dashing = true;
                // kick into the lean immediately, under FullBody so it overrides walking
                PlayAnimation("FullBody, Override", "SandevistanDash");
                KingAudio.Play(KingAudio.SandeDash, gameObject, 0.6f, Random.Range(0.96f, 1.04f));
                if ((bool)characterMotor) characterMotor.disableAirControlUntilCollision = false;
            }

            if (t < dashTime)
            {
                // full speed through the dash, keeping any upward velocity
                if ((bool)characterMotor)
                    characterMotor.velocity = dir * dashSpeed +
                        Vector3.up * Mathf.Max(0f, characterMotor.velocity.y);

                // spawn after-images along the dash, spread out so they trail behind
                int target = Mathf.Min(afterimages, 1 + Mathf.FloorToInt(t / (dashTime / afterimages)));
                // target is 1 at t = 0, 2 from about 0.093 s and 3 from about 0.187 s, spreading
                // the images across the dash. The loop catches up if a tick skips a step.
                while (imagesSpawned < target)
                {
                    imagesSpawned++;
                    // Hues step by 0.13: 0.13, 0.26 and 0.39 for the default three images.
                    float h = imagesSpawned * 0.13f;
                    Components.KingAfterimage.Spawn(GetModelTransform(),
                        Components.KingSandevistanTrail.Hue(h, 0.55f), 0.4f);
                }
                return;
            }

            float since = t - dashTime;   // 0 right as the dash stops

            if (!stopping)
            {
                // The stop clip is stretched to stopTime × 1.4 = 0.53 s, so it is still playing
                // when the state ends at 0.38 s. The brake effects spawn once at the feet.
                stopping = true;
                // play the stop clip across the deceleration window
                PlayAnimation("FullBody, Override", "SandevistanStop",
                              "Dash.playbackRate", stopTime * 1.4f, 0f);
                KingAudio.Play(KingAudio.SoftDash, gameObject, 0.9f);
                // brake effects at the landing point
                var at = characterBody.footPosition;
                KingAssets.Local(KingAssets.dustCloud, at, Quaternion.LookRotation(-dir), 1.2f);
                KingAssets.Local(KingAssets.sparks, at + dir * 0.4f, Quaternion.LookRotation(Vector3.up), 1.5f);
            }

            // quick slide instead of an instant stop: velocity bleeds off across the window
            if ((bool)characterMotor)
            {
                // s falls from 1 to 0 over the slide and is squared. At dash speed 63 the slide
                // starts at 28.4 units/s and is down to 7.1 halfway; vertical velocity is left
                // untouched.
                float s = 1f - Mathf.Clamp01(since / stopTime);
                Vector3 slide = dir * dashSpeed * 0.45f * (s * s);   // eased, ~half speed at first
                characterMotor.velocity = new Vector3(slide.x, characterMotor.velocity.y, slide.z);
            }

            if (since >= stopTime && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // An interrupted dash clears the FullBody lean; once the stop clip has begun it is
            // left to finish.
            if (!stopping) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.1f);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(dir);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            dir = reader.ReadVector3();
        }

        /// <summary>
        /// Only states at Death priority or above can interrupt the dash.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
