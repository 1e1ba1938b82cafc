// Stand-in for the host game's named monster/survivor states the mod references (their static prefabs, templates by name, and
// hookable methods) and the Lemurian's bite and fireball that the host monsters attack with.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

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

namespace EntityStates.Commando
{
    public class DodgeState : BaseState
    {
        public static float duration = 0.4f;
        public static float initialSpeedCoefficient = 5f;
        public static float finalSpeedCoefficient = 2.5f;
    }

    public class SlideState : BaseState
    {
        public static float slideDuration = 0.4f;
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
    public class EvisDash : BaseState
    {
        public static float dashDuration = 0.5f;
    }
}

namespace EntityStates.Loader
{
    public class BaseSwingChargedFist : BaseSkillState
    {
    }
}

namespace EntityStates.Huntress
{
    public class ArrowRain : BaseSkillState
    {
        static GameObject _areaIndicatorPrefab;
        public static GameObject areaIndicatorPrefab { get => _areaIndicatorPrefab ? _areaIndicatorPrefab : _areaIndicatorPrefab = HostStateAssets.Effect("HuntressArrowRainIndicator"); set => _areaIndicatorPrefab = value; }
        public static float arrowRainRadius = 7.5f;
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

namespace EntityStates.GolemMonster
{
    public class ChargeLaser : BaseState
    {
        public static float baseDuration = 3f;
        public static float laserMaxWidth = 0.2f;
        public static GameObject effectPrefab;
        public static GameObject laserPrefab;
        public static string attackSoundString = "";
        public GameObject laserEffect;
        public GameObject chargeEffect;
        protected float duration;

        static void EnsureAssets()
        {
            if (!effectPrefab) effectPrefab = HostStateAssets.Effect("ChargeGolem");
            if (!laserPrefab) laserPrefab = HostStateAssets.Effect("LaserGolem");
        }

        public override void OnEnter() => On.EntityStates.GolemMonster.ChargeLaser.Invoke_OnEnter(s => s.OnEnterCore(), this);

        void OnEnterCore()
        {
            base.OnEnter();
            EnsureAssets();
            duration = baseDuration / attackSpeedStat;
            Util.PlayAttackSpeedSound(attackSoundString, gameObject, attackSpeedStat);
            var muzzle = FindModelChild("MuzzleLaser");
            var at = muzzle ? muzzle : transform;
            if (effectPrefab && at)
            {
                chargeEffect = UnityEngine.Object.Instantiate(effectPrefab, at.position, at.rotation);
                chargeEffect.transform.parent = at;
            }
            if (laserPrefab && at && !laserEffect)
            {
                laserEffect = UnityEngine.Object.Instantiate(laserPrefab, at.position, at.rotation);
                laserEffect.transform.parent = at;
            }
            if (characterBody) characterBody.SetAimTimer(duration);
        }

        public override void OnExit()
        {
            if (chargeEffect) Destroy(chargeEffect);
            if (laserEffect) Destroy(laserEffect);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextState(new FireLaser { laserDirection = GetAimRay().direction });
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class FireLaser : BaseState
    {
        public static GameObject effectPrefab;
        public static GameObject hitEffectPrefab;
        public static GameObject tracerEffectPrefab;
        public static float damageCoefficient = 2.5f;
        public static float blastRadius = 2f;
        public static float force = 1000f;
        public static float baseDuration = 2f;
        public static string attackSoundString = "";
        public Vector3 laserDirection;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!effectPrefab) effectPrefab = HostStateAssets.Effect("MuzzleflashGolem");
            if (!hitEffectPrefab) hitEffectPrefab = HostStateAssets.Effect("ExplosionGolem");
            if (!tracerEffectPrefab) tracerEffectPrefab = HostStateAssets.Effect("TracerGolem");
            duration = baseDuration / attackSpeedStat;
            var aim = GetAimRay();
            if (laserDirection != Vector3.zero) aim.direction = laserDirection;
            Util.PlaySound(attackSoundString, gameObject);
            if (effectPrefab) EffectManager.SimpleMuzzleFlash(effectPrefab, gameObject, "MuzzleLaser", false);
            if (!isAuthority) return;
            var end = aim.origin + aim.direction * 1000f;
            if (Physics.Raycast(aim, out RaycastHit hit, 1000f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask)) end = hit.point;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * damageCoefficient,
                baseForce = force,
                position = end,
                radius = blastRadius,
                falloffModel = BlastAttack.FalloffModel.Linear,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = end, scale = blastRadius }, true);
            if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = aim.origin }, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.TitanMonster
{
    public class FireMegaLaser : BaseState
    {
        public static GameObject effectPrefab;
        public static GameObject hitEffectPrefab;
        public static GameObject laserPrefab;
        public static float damageCoefficient = 1f;
        public static float procCoefficientPerTick = 0.25f;
        public static float fireFrequency = 8f;
        public static float maxDistance = 1000f;
        public static float minimumDuration = 2f;
        public static float maximumDuration = 5f;
        public static float lockOnAngle = 15f;
        public static float force = 50f;
        HurtBox lockedOnHurtBox;
        float fireStopwatch;
        float stopwatch;

        public override void OnEnter()
        {
            base.OnEnter();
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                maxAngleFilter = lockOnAngle,
                maxDistanceFilter = maxDistance,
                searchOrigin = GetAimRay().origin,
                searchDirection = GetAimRay().direction,
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            foreach (var hb in search.GetResults()) { lockedOnHurtBox = hb; break; }
        }

        public override void FixedUpdate() => On.EntityStates.TitanMonster.FireMegaLaser.Invoke_FixedUpdate(s => s.FixedUpdateCore(), this);

        void FixedUpdateCore()
        {
            base.FixedUpdate();
            stopwatch += Time.fixedDeltaTime;
            fireStopwatch += Time.fixedDeltaTime;
            var aim = GetAimRay();
            if (lockedOnHurtBox) aim.direction = (lockedOnHurtBox.transform.position - aim.origin).normalized;
            if (fireStopwatch > 1f / fireFrequency)
            {
                fireStopwatch -= 1f / fireFrequency;
                if (isAuthority)
                    new BulletAttack
                    {
                        owner = gameObject,
                        weapon = gameObject,
                        origin = aim.origin,
                        aimVector = aim.direction,
                        maxDistance = maxDistance,
                        damage = damageCoefficient * damageStat / fireFrequency,
                        force = force,
                        procCoefficient = procCoefficientPerTick,
                        hitEffectPrefab = hitEffectPrefab,
                        radius = 0.3f,
                        falloffModel = BulletAttack.FalloffModel.None,
                        isCrit = RollCrit()
                    }.Fire();
            }
            if (isAuthority && (stopwatch >= maximumDuration || (stopwatch >= minimumDuration && (!inputBank || !inputBank.skill4.down))))
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.ImpMonster
{
    public class DoubleSlash : BaseState
    {
        public static float baseDuration = 1.5f;
        public static float damageCoefficient = 1.5f;
        public static float procCoefficient = 1f;
        public static float selfForce = 0f;
        public static float forceMagnitude = 16f;
        public static GameObject hitEffectPrefab;
        public static GameObject swipeEffectPrefab;
        public static string enterSoundString = "";
        public static string slashSoundString = "";
        public static float walkSpeedPenaltyCoefficient = 0.5f;
        OverlapAttack attack;
        float duration;
        int slashes;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!swipeEffectPrefab) swipeEffectPrefab = HostStateAssets.Effect("ImpSwipe");
            if (!hitEffectPrefab) hitEffectPrefab = HostStateAssets.Effect("ImpactEffects/ImpactImp");
            duration = baseDuration / attackSpeedStat;
            attack = InitMeleeOverlap(damageCoefficient, hitEffectPrefab, GetModelTransform(), "DoubleSlash");
            Util.PlayAttackSpeedSound(enterSoundString, gameObject, attackSpeedStat);
            PlayAnimation("Gesture, Additive", "DoubleSlash", "DoubleSlash.playbackRate", duration);
        }

        protected void HandleSlash(string animatorParamName, string muzzleName, string hitBoxGroupName)
        {
            Util.PlaySound(slashSoundString, gameObject);
            if (swipeEffectPrefab) EffectManager.SimpleMuzzleFlash(swipeEffectPrefab, gameObject, muzzleName, false);
            if (isAuthority && attack != null)
            {
                attack.ResetIgnoredHealthComponents();
                attack.forceVector = transform.forward * forceMagnitude;
                attack.Fire();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (slashes == 0 && fixedAge >= duration * 0.3f) { slashes++; HandleSlash("HandR.hitBoxActive", "SwipeRight", "HandR"); }
            if (slashes == 1 && fixedAge >= duration * 0.6f) { slashes++; HandleSlash("HandL.hitBoxActive", "SwipeLeft", "HandL"); }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class BlinkState : BaseState
    {
        public static GameObject blinkPrefab;
        public static float duration = 0.3f;
        public static float speedCoefficient = 25f;
        public static string beginSoundString = "";
        public static string endSoundString = "";

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(beginSoundString, gameObject);
            CreateBlinkEffect(Util.GetCorePosition(gameObject));
        }

        void CreateBlinkEffect(Vector3 origin)
        {
            if (!blinkPrefab) blinkPrefab = HostStateAssets.Effect("ImpBlinkEffect");
            if (blinkPrefab) EffectManager.SpawnEffect(blinkPrefab, new EffectData { rotation = Util.QuaternionSafeLookRotation(Vector3.up), origin = origin }, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && inputBank) characterMotor.velocity = inputBank.moveVector * moveSpeedStat * speedCoefficient;
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Util.PlaySound(endSoundString, gameObject);
            CreateBlinkEffect(Util.GetCorePosition(gameObject));
            base.OnExit();
        }
    }

    public class SpawnState : BaseState
    {
        public static float duration = 4f;
        public static string spawnSoundString = "";
        public static GameObject spawnEffectPrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!spawnEffectPrefab) spawnEffectPrefab = HostStateAssets.Effect("ImpSpawnEffect");
            Util.PlaySound(spawnSoundString, gameObject);
            if (spawnEffectPrefab) EffectManager.SimpleMuzzleFlash(spawnEffectPrefab, gameObject, "Chest", false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class DeathState : GenericCharacterDeath
    {
        public static GameObject initialEffect;
        public static GameObject deathEffect;
        public static float duration = 1.5f;
        bool spawnedEffect;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!initialEffect) initialEffect = HostStateAssets.Effect("ImpDeathEffect");
            if (initialEffect) EffectManager.SimpleMuzzleFlash(initialEffect, gameObject, "Base", false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && !spawnedEffect)
            {
                spawnedEffect = true;
                if (!deathEffect) deathEffect = HostStateAssets.Effect("ImpDeathEffect");
                if (deathEffect && NetworkServer.active) EffectManager.SpawnEffect(deathEffect, new EffectData { origin = Util.GetCorePosition(gameObject) }, true);
            }
        }
    }
}
