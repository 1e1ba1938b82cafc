/*
 * Holds an explosive prop in the left hand, spins it up, arms it with a sound, then replaces it
 * with a fired projectile. FixedUpdate checks the arm, throw and end times as fractions of a
 * duration scaled by attack speed, while Update animates the prop every frame from age. The armed
 * and thrown flags make each event happen once. Update, Throw and OnExit all use the prop field,
 * so each checks it before use.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    public class GashThrow : BaseSkillState
    {
        public static float baseDuration = 0.8f;
        /// <summary>
        /// At attack speed 1 the 0.8 s state arms at 0.144 s and throws at 0.448 s.
        /// </summary>
        public static float armPercent = 0.18f;
        public static float throwPercent = 0.56f;

        private float duration;
        private bool armed;
        private bool thrown;
        private KingGashRig prop;
        private Quaternion propBase;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / this.attackSpeedStat;

            base.StartAimMode(base.GetAimRay(), 2f);
            PlayAnimation("LeftArm, Override", "GrenadeToss", "Throw.playbackRate", duration * 0.97f, 0f);

            prop = KingGash.Spawn(FindModelChild("HandL"), 1.15f);
            if (prop)
            {
                prop.transform.localPosition = new Vector3(0f, 0.1f, 0.03f);
                propBase = prop.transform.localRotation;
                prop.SetGlow(0.3f);
            }
        }

        public override void Update()
        {
            base.Update();
            if (!prop) return;

            // Spin progress reaches 1 at 90% of the throw time, about 0.403 s at attack speed 1.
            // It is then eased with smoothstep, so the 540-degree turn starts and ends slowly.
            float w = Mathf.Clamp01(age / (duration * throwPercent * 0.9f));
            float s = w * w * (3f - 2f * w);

            prop.transform.localRotation = Quaternion.AngleAxis(540f * s, Vector3.up)
                                         * Quaternion.AngleAxis(-25f * Mathf.Sin(w * Mathf.PI), Vector3.right)
                                         * propBase;

            float rate = Mathf.Lerp(4f, 20f, w);
            // Blink rate climbs from 4 to 20 per second with progress, and the glow is on for the
            // first half of each cycle.
            bool pulse = (age * rate % 1f) < 0.5f;
            prop.SetGlow(armed ? 0.4f + (pulse ? 0.9f : 0f) : 0.3f);

            // Jitter amplitude fades to zero as progress reaches 1.
            prop.SetOpen(armed ? 0.08f * Mathf.Sin(age * 50f) * (1f - w) : 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!armed && fixedAge >= duration * armPercent)
            {
                armed = true;
                KingAudio.Play(KingAudio.GashArm, gameObject, 0.9f, Random.Range(0.97f, 1.04f));
            }

            if (!thrown && fixedAge >= duration * throwPercent)
                Throw();

            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private void Throw()
        {
            thrown = true;

            Transform hand = FindModelChild("HandL");
            // The launch point falls back from the prop to the hand to the body core, so it must
            // be read before the prop is destroyed below.
            Vector3 pos = prop ? prop.transform.position : hand ? hand.position : characterBody.corePosition;

            if (prop)
            {
                Destroy(prop.gameObject);
                prop = null;
            }

            KingAssets.Sound("Play_commando_M2_grenade_throw", gameObject, 2.5f);
            KingLightFade.Flash(FindModelChild("Head"), new Vector3(0f, 0.08f, -0.12f), new Color(1f, 0.15f, 0.1f), 6f, 2.5f, 0.3f);

            // Sound and light play on every instance; only the authority spawns the projectile.
            if (!isAuthority) return;

            Ray aim = GetAimRay();
            // Aim is nudged upward before normalizing, which gives the throw a small arc.
            Vector3 dir = (aim.direction + Vector3.up * 0.1f).normalized;

            FireProjectileInfo fpi = new FireProjectileInfo
            {
                projectilePrefab = KingGash.projectile,
                position = pos,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat,
                force = 0f,
                crit = RollCrit(),
                damageTypeOverride = DamageTypeCombo.GenericSecondary,
            };
            ProjectileManager.instance.FireProjectile(fpi);

            AddRecoil(-1f, -1.5f, -0.5f, 0.5f);
        }

        public override void OnExit()
        {
            // Removes the prop when the state ends before Throw ran.
            if (prop) Destroy(prop.gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Ordinary skills cannot cut the state off until the projectile is out.
            return thrown ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }
    }
}
