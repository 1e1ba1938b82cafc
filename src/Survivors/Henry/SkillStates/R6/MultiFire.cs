/*
 * Fires one bullet from each gun in the controller's current pair in a single volley, on the
 * authority when the state is entered. Each gun pays for its own shot from its own ammo. The state
 * then simply holds for a fixed 0.6 s, unaffected by attack speed, and returns to main.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Fires every gun of the current pair at once, drawing each shot from that gun's own
    /// ammo and fanning later shots slightly wider.
    /// </summary>
    public class MultiFire : BaseSkillState
    {
        public static float duration = 0.6f;

        private R6GearController gear;
        /// <summary>
        /// Shots that fire are numbered in order, so skipped empty guns don't widen the fan.
        /// </summary>
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            gear = GetComponent<R6GearController>();
            PlayCrossfade("Gesture, Override", "GearFireRifle", "Gear.playbackRate", 0.4f, 0.05f);
            StartAimMode(1.5f);
            Util.PlaySound("HenryShootPistol", gameObject);
            if (isAuthority) Fire();
        }

        private void Fire()
        {
            if (!gear) return;
            var aimRay = GetAimRay();
            int firedCount = 0;
            // Each gun in the pair fires only if TryConsumeAmmoOf succeeds, so an empty gun is
            // skipped.
            foreach (int index in gear.Pair)
            {
                if (!gear.TryConsumeAmmoOf(index)) continue;
                firedCount++;
                // The first shot that fires gets 0 spread, the second 2.5 to 3.5 degrees, and the
                // third 5 to 6.
                FireOne(index, aimRay, spread: (firedCount - 1) * 2.5f);
            }
            Log.Info($"[R6] multi fire: {string.Join(",", gear.Pair)} shots={firedCount}");
            // Recoil, bloom and the progress tally apply only if at least one gun had ammo. The
            // tally uses the selected gear index, not each gun in the pair.
            if (firedCount > 0)
            {
                AddRecoil(-2f, -3f, -1f, 1f);
                if (characterBody) characterBody.AddSpreadBloom(1.2f);
                R6Progress.NoteGunShot(gameObject, gear.gearIndex);
            }
        }

        private void FireOne(int index, Ray aimRay, float spread)
        {
            float damage;
            bool pierce = false;
            switch (index)
            {
                case 1: damage = 4.8f; break;   // pistol
                case 2: damage = 9f; pierce = true; break; // slingshot
                // Any index other than 1 or 2, including the shotgun's 3, fires as a single 2.4
                // damage rifle shot.
                default: damage = 2.4f; break;  // rifle
            }
            damage *= 1f;
            var bullet = new BulletAttack
            {
                bulletCount = 1,
                aimVector = aimRay.direction,
                origin = aimRay.origin,
                damage = damage * damageStat,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericSecondary,
                falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                maxDistance = 250f,
                force = 400f,
                hitMask = LayerIndex.CommonMasks.bullet,
                minSpread = spread,
                maxSpread = spread + 1f,
                isCrit = RollCrit(),
                owner = gameObject,
                muzzleName = "GearRifleMuzzle",
                smartCollision = true,
                procCoefficient = 1f,
                radius = 0.3f,
                stopperMask = pierce ? LayerIndex.world.mask : LayerIndex.CommonMasks.bullet,
                tracerEffectPrefab = Shoot.tracerEffectPrefab,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                hitEffectPrefab = EntityStates.Commando.CommandoWeapon.FirePistol2.hitEffectPrefab
            };
            // Every shot names the rifle muzzle, so all tracers leave from the same point. A
            // piercing shot is stopped only by world geometry.
            bullet.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
