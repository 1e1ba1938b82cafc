// Stand-in for the host game's named monster/survivor states the mod references (their static prefabs, templates by name, and
// hookable methods) and the Lemurian's bite and fireball that the host monsters attack with.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    static class HostStateAssets
    {
        internal static GameObject Effect(string name)
        {
            try { return LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/" + name); }
            catch (Exception e) { EngineLoop.LogException(e); return null; }
        }
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : BaseSkillState
    {
        static GameObject _muzzleEffectPrefab, _hitEffectPrefab, _tracerEffectPrefab;
        public static GameObject muzzleEffectPrefab { get => _muzzleEffectPrefab ? _muzzleEffectPrefab : _muzzleEffectPrefab = HostStateAssets.Effect("MuzzleFlashes/MuzzleflashCommando"); set => _muzzleEffectPrefab = value; }
        public static GameObject hitEffectPrefab { get => _hitEffectPrefab ? _hitEffectPrefab : _hitEffectPrefab = HostStateAssets.Effect("ImpactEffects/HitsparkCommando"); set => _hitEffectPrefab = value; }
        public static GameObject tracerEffectPrefab { get => _tracerEffectPrefab ? _tracerEffectPrefab : _tracerEffectPrefab = HostStateAssets.Effect("Tracers/TracerCommandoDefault"); set => _tracerEffectPrefab = value; }
        public static float damageCoefficient = 1f;
        public static float force = 100f;
        public static float baseDuration = 0.2f;
        public static string firePistolSoundString = "Play_commando_M1";
        public static float recoilAmplitude = 1.5f;
        public static float spreadBloomValue = 0.75f;

        /// <summary>
        /// The stub always flashes and fires from MuzzleRight, plays no animation, and applies
        /// neither recoilAmplitude nor spreadBloomValue, whereas the game alternates between the
        /// left and right pistols and adds recoil and spread bloom.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var aim = GetAimRay();
            StartAimMode(aim, 3f, false);
            Util.PlayAttackSpeedSound(firePistolSoundString, gameObject, attackSpeedStat);
            if (muzzleEffectPrefab) EffectManager.SimpleMuzzleFlash(muzzleEffectPrefab, gameObject, "MuzzleRight", false);
            if (isAuthority)
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aim.origin,
                    aimVector = aim.direction,
                    damage = damageCoefficient * damageStat,
                    force = force,
                    tracerEffectPrefab = tracerEffectPrefab,
                    hitEffectPrefab = hitEffectPrefab,
                    isCrit = RollCrit(),
                    muzzleName = "MuzzleRight"
                }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration / attackSpeedStat && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.LemurianMonster
{
    // One bite on the model's "Bite" hit box part-way through.
    public class Bite : BaseState
    {
        public static float baseDuration = 1f;
        public static float damageCoefficient = 2f;
        public static float forceMagnitude = 16f;
        float duration;
        bool bitten;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(duration, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The bite is timed here, landing once at 40% of duration with no animator involved;
            // the game's bite waits for the model animator's hit-box parameter instead.
            if (isAuthority && !bitten && fixedAge >= duration * 0.4f)
            {
                bitten = true;
                FireMeleeOverlap(InitMeleeOverlap(damageCoefficient, null, GetModelTransform(), "Bite"), null, "", forceMagnitude);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // A fireball projectile along the aim, fired on entering.
    public class FireFireball : BaseState
    {
        static GameObject _projectilePrefab;
        public static GameObject projectilePrefab { get => _projectilePrefab ? _projectilePrefab : _projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball"); set => _projectilePrefab = value; }
        public static float baseDuration = 2f;
        public static float damageCoefficient = 1f;
        public static float force = 20f;
        float duration;

        /// <summary>
        /// No animation, muzzle effect or sound is played here, unlike the game's fireball state.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            var aim = GetAimRay();
            StartAimMode(aim, 2f, false);
            if (isAuthority && projectilePrefab)
                RoR2.Projectile.ProjectileManager.instance.FireProjectile(projectilePrefab, aim.origin, Util.QuaternionSafeLookRotation(aim.direction), gameObject, damageStat * damageCoefficient, force, RollCrit());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.Merc
{
    // Only the namespace is reached (the mod's `using EntityStates.Merc;`); this type stays so that it exists.
    public class EvisDash : BaseState
    {
    }
}

namespace EntityStates.Loader
{
    // Only the namespace is reached (the mod's `using EntityStates.Loader;`); this type stays so that it exists.
    public class BaseSwingChargedFist : BaseSkillState
    {
    }
}

namespace EntityStates.VagrantMonster
{
    public class SpawnState : BaseState
    {
        public static float duration = 2f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
