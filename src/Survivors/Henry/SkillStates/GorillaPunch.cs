/*
 * Runs one hit of a four-step combo whose position is stored as punchIndex in the shared
 * KingGorillaArms component. At step 4 the state hands off to GorillaSlam instead of punching.
 * Otherwise it lunges along a flattened aim. At impact it advances punchIndex, plays effects that
 * grow with the step, flings enemies on the server when buffed, and fires blasts on the authority.
 * When the swing ends it loops into GorillaCharge while the key is held, or returns to main.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // One swing of the four-hit combo.
    public class GorillaPunch : BaseSkillState
    {
        /// <summary>
        /// These tables are indexed by step 0 to 3, and step picks the clip, the punching hand and
        /// the impact moment.
        /// </summary>
        private static readonly string[] clips = { "PunchJab", "PunchCross", "PunchHook", "PunchUpper" };
        private static readonly bool[] leftHand = { true, false, true, false };
        public static float baseDuration = 0.5f;
        private static readonly float[] impactPercents = { 0.14f / 0.38f, 0.14f / 0.38f, 0.14f / 0.38f, 0.14f / 0.38f };

        private float duration;
        private int step;
        private bool hit;
        private KingGorillaArms arms;
        private Vector3 fwd;

        public override void OnEnter()
        {
            base.OnEnter();

            this.arms = GetComponent<KingGorillaArms>();
            this.step = arms ? arms.punchIndex : 0;

            // The fifth press becomes the slam. Duration stays zero here, so FixedUpdate returns
            // early on the same check.
            if (step >= 4)
            {
                if (isAuthority)
                    outer.SetNextState(new GorillaSlam());
                return;
            }

            duration = baseDuration / attackSpeedStat;

            Ray aim = GetAimRay();
            this.fwd = aim.direction;
            // Vertical aim is clamped before normalizing so the lunge and blasts stay mostly
            // level. For example, aim (0, 0.8, 0.6) becomes (0, 0.3, 0.6), about (0, 0.45, 0.89).
            fwd.y = Mathf.Clamp(fwd.y, -0.3f, 0.3f);
            fwd.Normalize();

            StartAimMode(aim, 1.5f, true);
            PlayCrossfade("UpperBody, Override", clips[step], "Punch.playbackRate", duration, 0.06f);

            KingAudio.Play(KingAudio.Whoosh, gameObject, 0.7f, Random.Range(0.95f, 1.08f));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (step >= 4) return;

            // Until impact, the authority drives horizontal speed to 6 along the punch direction
            // while keeping vertical speed, which gives a short lunge.
            if (!hit && characterMotor && isAuthority)
            {
                Vector3 d = fwd * 6f;
                characterMotor.velocity = new Vector3(d.x, characterMotor.velocity.y, d.z);
            }

            // Every entry is about 0.368, so the hit lands at about 0.18 s of the 0.5 s swing at
            // attack speed 1.
            if (!hit && fixedAge >= duration * impactPercents[step])
                Impact();

            if (fixedAge >= duration && isAuthority)
            {
                // Chain into the next hit if they're still holding.
                if (IsKeyDownAuthority())
                    outer.SetNextState(new GorillaCharge { activatorSkillSlot = activatorSkillSlot });
                else
                    outer.SetNextStateToMain();
            }
        }

        private void Impact()
        {
            hit = true;
            // The combo advances only when a hit lands. A swing interrupted before impact repeats
            // the same step next time.
            if (arms) arms.punchIndex = step + 1;

            Transform hand = FindModelChild(leftHand[step] ? "HandL" : "HandR");
            Vector3 p = hand ? hand.position : characterBody.corePosition + fwd * 1.2f;
            Vector3 center = characterBody.corePosition + fwd * 2.2f;

            Color blood = new Color(1f, 0.2f, 0.12f, 1f);

            KingAudio.Play(KingAudio.HitFace, gameObject, 0.85f + 0.12f * step, Random.Range(0.96f, 1.04f));
            KingAudio.Play(KingAudio.BodyHeavy, gameObject, 0.95f + 0.12f * step, 1f, false, 0.01f);
            KingAudio.Play(KingAudio.BodyHeavy, gameObject, 0.6f + 0.15f * step, 0.55f, false, 0.015f);
            if (step >= 2) KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.3f + 0.15f * step, 1.25f, false, 0.02f);

            if (step >= 2) KingAssets.Sound("Play_loader_R_shock", gameObject, 2.5f);
            // Shake, effect sizes, light and volumes all grow linearly with step, so step 3 is the
            // heaviest.
            KingAssets.Shake(center, 0.5f + 0.35f * step, 0.12f, 25f);
            KingHitstop.Apply(GetModelAnimator(), 0.05f + 0.01f * step);

            KingAssets.Local(KingAssets.fistImpact, p, Quaternion.LookRotation(fwd), 1.0f + 0.25f * step);
            KingAssets.Local(KingAssets.redNova, p + fwd * 0.4f, Quaternion.identity, 0.5f + 0.15f * step);

            KingMuzzleRing.At(p + fwd * 0.3f, fwd, 0.15f, 1.1f + 0.3f * step, 0.16f, blood, 0.05f);
            KingMuzzleRing.At(p + fwd * 0.6f, fwd, 0.1f, 0.7f + 0.2f * step, 0.14f, blood, 0.035f);
            if (hand) KingLightFade.Flash(hand, Vector3.zero, blood, 18f + 6f * step, 6f, 0.15f);

            if (step == 0)
            {
                KingAssets.Local(KingAssets.redNova, characterBody.corePosition + fwd * 3f, Quaternion.identity, 2.2f);
                KingMuzzleRing.At(p + fwd * 0.5f, fwd, 0.6f, 5.5f, 0.32f, blood, 0.09f);
                KingGroundRing.Spawn(characterBody.footPosition + fwd * 1.5f, 0.5f, 7f, 0.4f, blood, 0.15f);
            }

            // With the cyberpsycho buff, the server gathers enemies in the main blast radius.
            // While KingTimeStop.Holding is true for this body they go to MarkFling; otherwise
            // they are launched with 0.3 × (4 + step) × damage.
            if (NetworkServer.active && characterBody.HasBuff(KingBuffs.cyberpsycho))
            {
                var hits = KingFling.Gather(center, 3.2f + 0.4f * step, GetTeam());
                for (int i = 0; i < hits.Count; i++)
                {
                    if (KingTimeStop.Holding(characterBody))
                        KingTimeStop.MarkFling(characterBody, hits[i], fwd, 0.55f, 1f, 0f, false);
                    else
                        KingFling.Launch(hits[i], fwd, 0.55f, gameObject, 0.3f * (4f + step) * damageStat, 0f, false, 1f);
                }
            }

            if (!isAuthority) return;

            // Centred 2.2 units ahead of the core. At step 0 this gives radius 3.2, coefficient 4
            // and force 1500; at step 3, radius 4.4, coefficient 7 and force 3300.
            Blast(center, 3.2f + 0.4f * step, 4f + step, fwd * (1500f + 600f * step));

            // The opener reaches further.
            if (step == 0)
            {
                Blast(characterBody.corePosition + fwd * 5f, 8f, 3f, fwd * 2500f);
            }
        }

        /// <summary>
        /// No falloff and zero base force, so every target in range takes the full coefficient and
        /// is pushed only by the given directional force.
        /// </summary>
        private void Blast(Vector3 pos, float radius, float coeff, Vector3 force)
        {
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = pos,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = coeff * damageStat,
                baseForce = 0f,
                bonusForce = force,
                crit = RollCrit(),
                procCoefficient = 1f,
                damageType = DamageTypeCombo.GenericSpecial,
                damageColorIndex = DamageColorIndex.Default,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
