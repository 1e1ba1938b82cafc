/*
 * Performs a ground slam, either at once when grounded or after a dive when airborne. The dive
 * branch forces downward speed each tick and tracks peak fall speed and height lost. It detects
 * landing from grounding, a stalled height or a timeout. On landing it turns those values into
 * bonus, jumps the animation to the impact frame, and sets impactAt and duration from the current
 * time. Both branches then share the impact and exit checks. Impact scales radius, damage, fling
 * and effects by bonus and resets the combo index.
 */
using System.Collections.Generic;
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Dive into the ground. The state extends itself while you're in the air and
    // rewrites the impact time when you land, so the fall can't be faked away.
    public class GorillaSlam : BaseSkillState
    {
        public static float baseDuration = 0.8f;
        /// <summary>
        /// On the grounded path, with the fixed 0.8 s duration, impact lands about 0.278 s in.
        /// </summary>
        public static float impactPercent = 0.3478261f;

        public static float diveSpeed = 34f;
        public static float diveGravity = 90f;
        public static float maxDiveSpeed = 110f;
        public static float maxDiveTime = 5f;

        private float duration;
        private bool hit;
        private bool diving;
        /// <summary>
        /// True only when this state added IgnoreFallDamage, so OnExit removes the flag only if it
        /// was not already set before.
        /// </summary>
        private bool ignoredFall;
        private float startY;
        private float landSpeed;
        private float bonus;
        private float impactAt;
        private float lastY;
        /// <summary>
        /// Counts consecutive ticks in which height has not dropped by more than 0.01.
        /// </summary>
        private int still;

        public override void OnEnter()
        {
            base.OnEnter();
            this.duration = baseDuration;

            PlayCrossfade("UpperBody, Override", "BufferEmpty", 0.05f);
            KingAudio.Play(KingAudio.SlamStart, gameObject, 1.8f);

            diving = characterMotor && !characterMotor.isGrounded;

            if (diving)
            {
                this.startY = this.lastY = transform.position.y;
                PlayCrossfade("FullBody, Override", "GorillaDive", 0.08f);

                // No fall damage — the fist is the damage source, not the ground.
                ignoredFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0;
                if (ignoredFall) characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

                // Horizontal speed keeps 30%, and vertical speed is replaced by the starting dive
                // speed.
                if (isAuthority)
                    characterMotor.velocity = new Vector3(characterMotor.velocity.x * 0.3f, -diveSpeed, characterMotor.velocity.z * 0.3f);

                KingAudio.Play(KingAudio.Whoosh, gameObject, 0.9f, 0.7f);
            }
            else
            {
                PlayAnimation("FullBody, Override", "GorillaSlam", "Slam.playbackRate", duration, 0f);
                this.impactAt = duration * impactPercent;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (diving)
            {
                if (characterMotor)
                {
                    if (isAuthority)
                    {
                        Vector3 d = characterMotor.velocity;
                        // Downward speed is at least diveSpeed, grows by diveGravity each tick and
                        // is capped at maxDiveSpeed. With a 0.02 s step each tick adds 1.8, so 34
                        // reaches 110 after about 42 ticks. Horizontal speed keeps 92% per tick.
                        d.y = Mathf.Max(-maxDiveSpeed, Mathf.Min(d.y, -diveSpeed) - diveGravity * Time.fixedDeltaTime);
                        d.x *= 0.92f;
                        d.z *= 0.92f;
                        characterMotor.velocity = d;
                    }
                    // Peak downward speed is recorded on every instance that has a motor, not only
                    // on the authority.
                    landSpeed = Mathf.Max(landSpeed, -characterMotor.velocity.y);
                }

                float fy = transform.position.y;
                still = fy >= lastY - 0.01f ? still + 1 : 0;
                lastY = fy;

                // Load the fall onto the punch and let it go.
                bool landed = (characterMotor && characterMotor.isGrounded && fixedAge > 0.05f)
                              || (fixedAge > 0.15f && still >= 3)
                              || fixedAge > maxDiveTime;

                // Landing means grounded after 0.05 s, no drop for three ticks after 0.15 s, or
                // the 5 s cap. The stall check ends the dive when height stops falling even if the
                // motor does not report ground.
                if (landed)
                {
                    diving = false;
                    float n = Mathf.Max(0f, startY - transform.position.y);
                    // Height lost and speed above diveSpeed both add to bonus, clamped to 0–2.5.
                    // For example, an 18-unit fall landing at 94 gives 1 + 1 = 2.
                    bonus = Mathf.Clamp(n / 18f + Mathf.Max(0f, landSpeed - diveSpeed) / 60f, 0f, 2.5f);

                    Animator anim = GetModelAnimator();
                    if (anim)
                    {
                        int layer = anim.GetLayerIndex("FullBody, Override");
                        // Duration is still baseDuration here, so the clip plays at rate 1.25 and
                        // starts at the impact fraction, skipping the wind-up.
                        anim.SetFloat("Slam.playbackRate", 1f / duration);
                        if (layer >= 0) anim.Play("GorillaSlam", layer, impactPercent);
                    }

                    this.impactAt = fixedAge;
                    // Impact is now, followed by the remaining 65% of baseDuration, about 0.522 s.
                    this.duration = fixedAge + baseDuration * (1f - impactPercent);
                }
                else return;
            }

            if (characterMotor)
            {
                // After landing, and throughout the grounded slam, horizontal motion is zeroed
                // each tick.
                characterMotor.velocity.x = 0f;
                characterMotor.velocity.z = 0f;
            }

            if (!hit && fixedAge >= impactAt)
                Impact();

            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (ignoredFall)
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;

            // Clears the dive animation only when the state ends before landing.
            if (diving)
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.1f);

            base.OnExit();
        }

        private void Impact()
        {
            hit = true;

            Vector3 center = characterBody.footPosition + characterDirection.forward * 1.2f;
            float radius = 14f;
            Color blood = new Color(1f, 0.2f, 0.12f, 1f);

            float size = 1f + bonus;
            // Bonus 2 gives size 3, radius 23.8 and a damage coefficient of 14 × 2.2 = 30.8 in the
            // blast below.
            radius *= 1f + 0.35f * bonus;

            KingAudio.Play(KingAudio.HitFace, gameObject, 1.1f, 0.72f);
            KingAudio.Play(KingAudio.BodyHeavy, gameObject, 1.3f, 0.5f);
            KingAudio.Play(KingAudio.SlamHeavy, gameObject, 1.4f, 1f, false, 0.04f);
            KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.7f, 0.7f, false, 0.06f);
            if (bonus > 0.2f)
                KingAudio.Play(KingAudio.BodyHeavy, gameObject, 0.8f + 0.3f * bonus, 0.4f, false, 0.03f);
            KingAssets.Sound("Play_loader_R_variant_slam", gameObject, 2.5f);
            KingAssets.Sound("Play_loader_R_shock", gameObject, 2.5f);

            KingAssets.Shake(center, 2.5f * Mathf.Sqrt(size), 0.3f + 0.1f * bonus, 45f + 25f * bonus);
            KingHitstop.Apply(GetModelAnimator(), 0.09f + 0.03f * bonus);

            KingAssets.Local(KingAssets.slamEffect, center, Quaternion.identity, radius * 0.5f);
            KingAssets.Local(KingAssets.redNova, center + Vector3.up * 0.5f, Quaternion.identity, radius * 0.35f);
            KingAssets.Local(KingAssets.fistImpact, center, Quaternion.LookRotation(Vector3.up), 2.5f * Mathf.Sqrt(size));
            KingAssets.Local(KingAssets.dustCloud, center, Quaternion.identity, 1.5f + bonus);

            KingGroundRing.Spawn(center, 0.5f, radius, 0.35f + 0.1f * bonus, blood, 0.4f);
            KingGroundRing.Spawn(center, 0.3f, radius * 0.7f, 0.6f, new Color(1f, 0.55f, 0.35f, 1f), 0.15f);
            if (bonus > 0.5f)
                KingGroundRing.Spawn(center, 0.2f, radius * 1.15f, 0.8f, new Color(0.6f, 0.05f, 0.03f, 1f), 0.25f);

            Transform hand = FindModelChild("HandL");
            if (hand) KingLightFade.Flash(hand, Vector3.zero, blood, 40f * size, 16f + 6f * bonus, 0.35f);

            KingGorillaArms arms = GetComponent<KingGorillaArms>();
            // Resets the shared combo index so the next press starts again at the jab.
            if (arms) arms.punchIndex = 0;

            if (NetworkServer.active)
            {
                // Fling strength is 0.25, or 0.5 with the cyberpsycho buff, plus 0.3 per unit of
                // bonus. It is aimed from the impact centre toward each target.
                float pop = (characterBody.HasBuff(KingBuffs.cyberpsycho) ? 0.5f : 0.25f) + 0.3f * bonus;
                List<CharacterBody> hits = KingFling.Gather(center, radius, GetTeam());
                for (int i = 0; i < hits.Count; i++)
                {
                    if (KingTimeStop.Holding(characterBody))
                        KingTimeStop.MarkFling(characterBody, hits[i], hits[i].corePosition - center, pop, 1.6f, 0f, false);
                    else
                        KingFling.Launch(hits[i], hits[i].corePosition - center, pop, gameObject, 0f, 0f, false, 1.6f);
                }
            }

            if (!isAuthority) return;

            // Only the authority deals damage. It uses the same bonus-scaled radius as the rings
            // and the fling.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = center,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                baseDamage = 14f * (1f + 0.6f * bonus) * this.damageStat,
                baseForce = 2000f,
                bonusForce = Vector3.up * 1500f,
                crit = RollCrit(),
                procCoefficient = 1f,
                damageType = DamageTypeCombo.GenericSpecial,
                damageColorIndex = DamageColorIndex.Default,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
