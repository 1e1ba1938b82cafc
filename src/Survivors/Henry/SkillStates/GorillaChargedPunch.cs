/*
 * Carries a charged punch from button release to recovery. OnEnter turns the charge into lunge
 * time, speed and a flattened forward direction. FixedUpdate drives the body along that direction
 * until a target is in reach or the lunge time runs out, then calls Impact once. Impact restarts
 * the clock for the recovery and plays effects wherever the state runs. On the server only, Impact
 * then deals one round of damage and flings everything caught.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Charged punch: a lunge forward that ends in one of three punch variants
    // (straight, hook or uppercut) and a single shockwave at the end of it.
    // Lunge length, speed and damage grow with the charge.
    public class GorillaChargedPunch : BaseSkillState
    {
        public static float baseDuration = 0.55f;
        public static float minLunge = 0.16f;
        public static float maxLunge = 0.34f;
        public static float minSpeed = 22f;
        public static float maxSpeed = 52f;

        public float charge;          // 0-1, fraction of full charge at release
        public int variant = -1;      // -1 falls back to straight, 0 straight, 1 hook, 2 uppercut

        private float duration;
        private float lungeTime;
        private float speed;
        private float hitAt;
        private bool hit;
        private Vector3 fwd;

        private static readonly string[] clips = { "ChargedStraight", "ChargedHook", "ChargedUpper" };
        // fraction of each clip at which the fist starts meeting the target
        private static readonly float[] impactAt = { 0.000f, 0.2173913f, 0.2631579f };

        public override void OnEnter()
        {
            base.OnEnter();
            // Any negative variant is treated as the straight punch, which also keeps the clips
            // and impactAt lookups in Impact off a negative index.
            if (variant < 0) variant = 0;

            var ray = GetAimRay();
            StartAimMode(ray, 1.5f, true);
            // The vertical part of the aim is clamped before normalizing, so steep aims still
            // lunge mostly level: an aim of (0.6, -0.8, 0) becomes (0.89, -0.45, 0).
            fwd = ray.direction; fwd.y = Mathf.Clamp(fwd.y, -0.3f, 0.3f); fwd.Normalize();

            lungeTime = Mathf.Lerp(minLunge, maxLunge, charge);
            // The movement factor is moveSpeedStat / 7 × 0.5 + 0.5, never below 1. At move speed 7
            // the factor is 1 and at 14 it is 1.5, so charge 0.5 gives 37 or 55.5.
            speed = Mathf.Lerp(minSpeed, maxSpeed, charge) * Mathf.Max(1f, moveSpeedStat / 7f * 0.5f + 0.5f);
            // This only bounds the lunge phase; Impact replaces it with a duration counted from
            // the hit.
            duration = lungeTime + baseDuration / attackSpeedStat;

            PlayCrossfade("UpperBody, Override", "BufferEmpty", 0.1f);
            PlayCrossfade("FullBody, Override", "ChargedLunge", 0.06f);
            KingAudio.Play(KingAudio.Whoosh, gameObject, 1.0f, 0.85f);
            KingAudio.Play(KingAudio.SandeDash, gameObject, 0.45f, 0.8f);
            if ((bool)characterMotor) characterMotor.disableAirControlUntilCollision = false;

            var model = GetModelTransform();
            if ((bool)model)
                Components.KingAfterimage.Spawn(model, new Color(1f, 0.2f, 0.12f, 0.5f), 0.3f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if ((bool)characterDirection) characterDirection.forward = new Vector3(fwd.x, 0f, fwd.z);

            if (!hit)
            {
                // unstoppable while it lasts: eased forward
                if ((bool)characterMotor && isAuthority)
                {
                    // Speed eases from 100% at the start to 65% at lungeTime. Downward velocity is
                    // dropped each tick and only half of any upward velocity is kept.
                    float ease = 1f - 0.35f * Mathf.Clamp01(fixedAge / lungeTime);
                    characterMotor.velocity = fwd * speed * ease +
                        Vector3.up * Mathf.Max(0f, characterMotor.velocity.y * 0.5f);
                }
                // fire as soon as the fist reaches a target, not when the time runs out,
                // so the hit lands where the fist is and the shockwave does not trail behind
                bool reached = Components.KingFling.Gather(characterBody.corePosition + fwd * 1.6f,
                    1.8f, GetTeam()).Count > 0;
                // The reach probe is a sphere of radius 1.8 centred 1.6 units ahead of the core.
                // The time check makes Impact fire by lungeTime even when nothing is reached.
                if (reached || fixedAge >= lungeTime) Impact();
                // Returning here keeps the end-of-state check below from running during the lunge,
                // so the state cannot end before Impact.
                return;
            }
            else
            {
                // brief forward push: the detonation shoves the king the way he hit
                if ((bool)characterMotor && isAuthority && fixedAge - hitAt < 0.1f)
                {
                    // k falls from 1 to 0 over the 0.1 s after the hit, so the push starts at 5
                    // units/s along fwd and fades out. Vertical speed is kept only when it points
                    // down.
                    float k = 1f - (fixedAge - hitAt) / 0.1f;
                    characterMotor.velocity = new Vector3(fwd.x * 5f * k,
                        Mathf.Min(0f, characterMotor.velocity.y), fwd.z * 5f * k);
                }
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Impact()
        {
            hit = true;
            hitAt = fixedAge;

            var animator = GetModelAnimator();
            if ((bool)animator)
            {
                int layer = animator.GetLayerIndex("FullBody, Override");
                // the punch plays at attack speed, starting where the fist meets the target
                animator.SetFloat("Punch.playbackRate", attackSpeedStat);
                // The last argument is a normalized time offset: the hook starts 21.7% into its
                // clip, the uppercut 26.3%, and the straight at its beginning.
                if (layer >= 0) animator.CrossFade(clips[variant], 0.05f, layer, impactAt[variant]);
            }
            // Recovery is counted from the hit: at attack speed 2 the state ends 0.31 s after
            // impact.
            duration = fixedAge + 0.62f / attackSpeedStat;

            // ---- feedback: hand on contact, crimson everywhere ----
            var hand = FindModelChild("HandR");
            Vector3 point = hand ? hand.position : characterBody.corePosition + fwd * 1.3f;
            Vector3 shoulders = characterBody.corePosition + fwd * 2f;
            var red = new Color(1f, 0.2f, 0.12f, 1f);
            // The uppercut tilts its effects and flings up and forward (fwd × 0.6 plus straight
            // up, normalized); the other variants use fwd.
            Vector3 facing = variant == 2 ? (fwd * 0.6f + Vector3.up).normalized : fwd;
            // Fling scale is 2.4 for the uppercut, 0.8 for the hook and 1 for the straight, and it
            // is passed to every fling below.
            float scale = variant == 2 ? 2.4f : variant == 1 ? 0.8f : 1f;

            KingAudio.Play(KingAudio.HitFace, gameObject, 1.2f, 0.9f);
            KingAudio.Play(KingAudio.BodyHeavy, gameObject, 1.3f, 1.0f);
            KingAudio.Play(KingAudio.BodyHeavy, gameObject, 0.9f + 0.4f * charge, 0.55f, false, 0.01f);
            KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.7f + 0.6f * charge, 1.1f, false, 0.03f);
            // the game's own shock
            KingAssets.Sound("Play_loader_R_shock", gameObject, 2.5f);
            KingAssets.Shake(shoulders, 1.2f + 1.3f * charge, 0.18f, 30f);
            // a real hit stops time: the whole punch drags through the impact frames
            Components.KingHitstop.Apply(GetModelAnimator(), 0.07f + 0.06f * charge);
            KingAssets.Local(KingAssets.fistImpact, point, Quaternion.LookRotation(facing), 1.8f + 1.2f * charge);
            KingAssets.Local(KingAssets.redNova, point + facing * 0.6f, Quaternion.identity, 1f + 1.3f * charge);
            Components.KingMuzzleRing.At(point + facing * 0.4f, facing, 0.3f, 2.5f + 2.5f * charge, 0.25f, red, 0.08f);
            Components.KingMuzzleRing.At(point + facing * 1.0f, facing, 0.2f, 1.6f + 1.5f * charge, 0.2f, red, 0.05f);
            if ((bool)hand)
            {
                Components.KingLightFade.Flash(hand, Vector3.zero, red, 30f + 20f * charge, 10f, 0.20f);
                Components.KingVent.Puff(hand, 0.12f, 0.9f + 0.6f * charge);
            }

            // Everything above is cosmetic and runs wherever this state runs; damage and flings
            // below happen only on the server.
            if (!NetworkServer.active) return;

            // ---- one shockwave in front of the shoulders ----
            float baseDamage = Mathf.Lerp(6f, 18f, charge);
            bool crit = RollCrit();
            // At charge 0.5 the base is 12, and finalDamage multiplies in damageStat and, on a
            // crit, critMultiplier.
            float finalDamage = baseDamage * damageStat * (crit ? characterBody.critMultiplier : 1f);
            bool holding = KingTimeStop.Holding(characterBody);
            foreach (var b in Components.KingFling.Gather(shoulders, 3.2f + 1.0f * charge, GetTeam()))
            {
                var h = b.healthComponent;
                float before = h.combinedHealth;
                float taken = Components.KingFling.AfterArmor(b, finalDamage);
                h.TakeDamage(new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = baseDamage * damageStat, crit = crit, position = b.corePosition,
                    procCoefficient = 1f, damageType = DamageTypeCombo.GenericSpecial,
                });
                float shove = 0.25f * finalDamage;
                if (holding)
                    KingTimeStop.MarkFling(characterBody, b, facing, 1f, scale, shove, crit);
                else if (taken >= before || !h.alive)
                    Components.KingFling.Launch(b, facing, 1f, gameObject, 0f, shove, crit, scale);
                else if (before - taken <= 0.5f * taken) // absorbed, barely scratched: fling off what's left
                {
                    // left is the remaining health divided by the share of finalDamage that
                    // AfterArmor let through, floored at 0.05. Example: finalDamage 100, taken 80
                    // and health 110 leave 30. Since 30 ≤ 40, this branch runs, giving left =
                    // 37.5, sent as 43.1.
                    float left = (before - taken) / Mathf.Max(0.05f, taken / finalDamage);
                    Components.KingFling.Launch(b, facing, 1f, gameObject, left * 1.15f, shove, crit, scale);
                }
                else
                    Components.KingFling.Launch(b, facing, 0.2f, gameObject, 0f, 0f, crit, scale);
            }
        }

        public override void OnExit()
        {
            // Only an interrupted lunge clears the FullBody layer; after a hit the punch clip is
            // left to play out.
            if (!outer.destroying && !hit) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.1f);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Charge and then variant are written and read in the same order. A negative variant
            // goes out as 0, matching the fallback in OnEnter.
            writer.Write(charge);
            writer.Write((byte)Mathf.Max(0, variant));
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charge = reader.ReadSingle();
            variant = reader.ReadByte();
        }

        /// <summary>
        /// Until the hit only priority skills can interrupt; once it lands any state can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            hit ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }
}
