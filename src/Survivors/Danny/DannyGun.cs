/*
 * Runs the primary weapon as a chain of skill states. DannyShoot charges while the button is held
 * and hands a charge fraction to DannyFire, which spends ammunition and fires one projectile;
 * DannyReload refills the magazine, and DannyDash is a separate short horizontal burst. All of
 * them share the body's DannyBodyDriver, whose Ammunition, Charging, ChargeFraction and Dashing
 * fields carry state between the states and to other components. Only the authority picks the next
 * state, and Charge and the dash direction are serialized so other copies of a state run with the
 * same values. An empty magazine in either shoot state goes straight to DannyReload.
 */
namespace EvriNia.Survivors.Danny
{
    using EntityStates;
    using RoR2;
    using RoR2.Projectile;
    using UnityEngine;
    using UnityEngine.Networking;

    public class DannyShoot : BaseSkillState
    {
        /// <summary>
        /// Seconds of holding needed for a full charge, derived from attack speed by DannyGunRules.
        /// </summary>
        float duration;
        DannyBodyDriver driver;
        DannyJetpack audio;
        /// <summary>
        /// Handle returned by PlayCue, kept so OnExit can stop the charge cue whether the shot
        /// fired or was interrupted.
        /// </summary>
        uint chargeSound;
        public override void OnEnter()
        {
            base.OnEnter();
            duration = DannyGunRules.ChargeDuration(attackSpeedStat);
            driver = GetComponent<DannyBodyDriver>();
            audio = GetComponent<DannyJetpack>();
            // An empty magazine must not charge an unusable shot; go straight to reloading.
            if (driver && driver.Ammunition <= 0)
            {
                if (isAuthority) outer.SetNextState(new DannyReload());
                return;
            }
            characterBody.SetAimTimer(2f);
            if (driver)
            {
                // Other components read these flags; slam recovery, for example, ends its tumble
                // while Charging is set. OnExit resets both.
                driver.Charging = true;
                driver.ChargeFraction = 0f;
            }
            if (audio) chargeSound = audio.PlayCue("deadpack_wpn_charge_1_01");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Non-authority copies still update ChargeFraction, but the empty-magazine path
            // returns here because it is already leaving for DannyReload.
            if (!driver || driver.Ammunition <= 0) return;
            driver.ChargeFraction = Mathf.Clamp01(fixedAge / duration);
            // Fires at full charge or on release. With fewer than two rounds the charge is capped
            // at 0.95, below DannyFire's 0.999 threshold, so one round never builds a two-round
            // charged shot. With duration 1 s and fixedAge 1.2 s, two rounds give 1.0 (charged),
            // but one round gives 0.95 (normal).
            if (isAuthority && (fixedAge >= duration || !inputBank.skill1.down))
                outer.SetNextState(new DannyFire { Charge = driver.Ammunition >= 2 ? Mathf.Clamp01(fixedAge / duration) : Mathf.Min(.95f, fixedAge / duration) });
        }
        public override void OnExit()
        {
            // Runs on every exit, including the empty-magazine early return, so the driver is
            // never left flagged as charging.
            if (driver)
            {
                driver.Charging = false;
                driver.ChargeFraction = 0f;
            }
            if (audio) audio.StopCue(chargeSound);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class DannyFire : BaseSkillState
    {
        /// <summary>
        /// Charge fraction from DannyShoot, in 0..1. It picks the projectile prefab and damage, and
        /// at 0.999 or more the shot counts as charged.
        /// </summary>
        public float Charge;
        float duration;
        DannyBodyDriver driver;
        bool Charged => Charge >= .999f;
        public override void OnEnter()
        {
            base.OnEnter();
            // Normal shots recover in 0.25 s divided by attack speed, so attack speed 2 gives
            // 0.125 s. Charged shots wait at least ChargedRecovery.
            duration = Charged ? Mathf.Max(DannyTuning.ChargedRecovery, .25f / attackSpeedStat) : .25f / attackSpeedStat;
            driver = GetComponent<DannyBodyDriver>();
            if (!driver || driver.Ammunition <= 0)
            {
                if (isAuthority) outer.SetNextState(new DannyReload());
                return;
            }
            driver.RecordShot();
            // Charged shots cost two rounds, and Max keeps the count from going below zero.
            driver.Ammunition = Mathf.Max(0, driver.Ammunition - (Charged ? 2 : 1));
            characterBody.SetAimTimer(2f);
            // The rig animation always gets the normal recovery time, even for charged shots.
            if (driver.Rig) driver.Rig.Fire(.25f / attackSpeedStat);
            DannyJetpack sound = GetComponent<DannyJetpack>();
            if (sound)
            {
                if (Charged) sound.PlayOneShot("deadpack_wpn_charge_2_01");
                sound.PlayOneShot(Charged ? "deadpack_wpn_charged_fire_01" : "deadpack_wpn_fire_01");
                if (!Charged) sound.PlayOneShot("deadpack_wpn_tail_01");
            }
            if (isAuthority)
            {
                // The kick is applied before GetAimRay so this round goes where the recoil lands.
                AddRecoil(-1f, -2f, -.3f, .3f);
                Ray aim = GetAimRay();
                // Only the authority spawns the projectile; other copies play the sounds and
                // adjust ammunition locally.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = DannyRocketProjectile.ForCharge(Charge),
                    owner = gameObject,
                    position = aim.origin,
                    rotation = Util.QuaternionSafeLookRotation(aim.direction),
                    damage = damageStat * DannyGunRules.Damage(Charge),
                    force = 600f,
                    crit = RollCrit(),
                    damageTypeOverride = DamageTypeCombo.GenericPrimary
                });
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration)
            {
                // Exactly zero rounds left leads to a reload; any other count returns to the main
                // state.
                if (driver && driver.Ammunition == 0) outer.SetNextState(new DannyReload());
                else outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Charge travels with the state so remote copies compute the same Charged flag, recovery
        /// time and ammunition cost.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Charge); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Charge = reader.ReadSingle(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class DannyReload : BaseSkillState
    {
        float duration;
        DannyBodyDriver driver;
        DannyJetpack audio;
        /// <summary>
        /// Set once the mid-reload cue has played, so it sounds a single time.
        /// </summary>
        bool mid;
        public override void OnEnter()
        {
            base.OnEnter();
            // Reload time shrinks with attack speed, and BeginReload receives the scaled duration.
            duration = DannyTuning.ReloadSeconds / attackSpeedStat;
            driver = GetComponent<DannyBodyDriver>();
            audio = GetComponent<DannyJetpack>();
            if (driver) driver.BeginReload(duration);
            if (audio) audio.PlayOneShot("deadpack_wpn_reload_start_01");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The mid cue plays at 55% of the reload, for example at 1.1 s of a 2 s reload. This
            // check comes before the authority test, so it runs on every copy.
            if (!mid && fixedAge >= duration * .55f)
            {
                mid = true;
                if (audio) audio.PlayOneShot("deadpack_wpn_reload_mid2_01");
            }
            if (!isAuthority || fixedAge < duration) return;
            if (driver) driver.FinishReload();
            outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // An interrupted reload grants no ammunition.
            if (driver)
            {
                // A completed reload reaches FinishReload here as well as in FixedUpdate on the
                // authority. Other copies return early in FixedUpdate, so this is the only place
                // they complete the reload and play the end cue.
                if (fixedAge >= duration)
                {
                    driver.FinishReload();
                    if (audio) audio.PlayOneShot("deadpack_wpn_reload_end_01");
                }
                else
                    driver.CancelReload();
            }
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class DannyDash : BaseSkillState
    {
        /// <summary>
        /// Flat, unit-length dash heading, fixed at entry.
        /// </summary>
        Vector3 direction;
        DannyBodyDriver driver;
        public override void OnEnter()
        {
            base.OnEnter();
            driver = GetComponent<DannyBodyDriver>();
            if (driver) driver.Dashing = true;
            // Movement input is used if its squared length is above 0.01; otherwise the body's
            // facing is used.
            direction = inputBank.moveVector.sqrMagnitude > .01f ? inputBank.moveVector : characterDirection.forward;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // The initial burst is three times move speed horizontally plus a 3 m/s lift.
            if (isAuthority && characterMotor) characterMotor.velocity = direction * moveSpeedStat * 3f + Vector3.up * 3f;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                // Only x and z are overwritten each tick, so gravity and the initial lift keep
                // acting on vertical speed through the 0.4 s dash.
                Vector3 v = characterMotor.velocity;
                v.x = direction.x * moveSpeedStat * 3f;
                v.z = direction.z * moveSpeedStat * 3f;
                characterMotor.velocity = v;
            }
            if (isAuthority && fixedAge >= .4f) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (driver) driver.Dashing = false;
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        /// <summary>
        /// The heading is serialized so remote copies move along the authority's direction.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(direction); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); direction = reader.ReadVector3(); }
    }
}
