/*
 * Runs a held gear weapon as a skill state. Each fixed tick it reads the current gear index from
 * R6GearController, looks up that gun's stats and redraws the gun when the index changes. On the
 * authority it then does one of three things: counts down a reload, winds up and releases a
 * slingshot stone, or fires bullets while ammo lasts. The state ends once the secondary button is
 * let go. SwapGear steps the controller to the next gun, and R6Dash is a roll that grants brief
 * invincibility.
 */
using System;
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Held secondary: shows the current gear piece, fires it with the primary button and
    /// reloads when it runs dry.
    /// </summary>
    public class GearGun : BaseSkillState
    {
        public static float minDuration = 0.25f;
        public static float drawTime = 0.15f;

        // stats per gear index (1 pistol, 2 slingshot, 3 shotgun, otherwise rifle)
        private struct GunStats
        {
            public float fireInterval, minDamage, maxDamage, reloadTime, recoil, bloom;
            public bool fullAuto, twoHanded, pierce, charge, infinite;
            /// <summary>
            /// Zero pellets still fires one bullet, because Fire takes the larger of this value and
            /// 1.
            /// </summary>
            public int pellets;
            /// <summary>
            /// Zero means the default 250 range in Fire; only the shotgun sets a shorter range.
            /// </summary>
            public float range;
            public string muzzle, sound;
        }
        private GunStats Stats(int index)
        {
            switch (index)
            {
                case 1: return new GunStats { fireInterval = 0.15f, minDamage = 2.4f, maxDamage = 4.8f, reloadTime = 1.2f, recoil = 1.5f, bloom = 0.8f, fullAuto = false, twoHanded = false, muzzle = "GearPistolMuzzle", sound = "HenryShootPistol" };
                case 2: return new GunStats { fireInterval = 0.2f, minDamage = 1.5f, maxDamage = 9f, reloadTime = 0f, recoil = 1.2f, bloom = 0f, fullAuto = false, twoHanded = false, charge = true, infinite = true, muzzle = "GearSlingshotMuzzle", sound = "HenryShootPistol" };
                case 3: return new GunStats { fireInterval = 0.85f, minDamage = 0.75f, maxDamage = 0.75f, reloadTime = 2.4f, recoil = 4f, bloom = 1.4f, fullAuto = false, twoHanded = true, pellets = 12, range = 60f, muzzle = "GearShotgunMuzzle", sound = "HenryShootPistol" };
                default: return new GunStats { fireInterval = 0.1f, minDamage = 1.2f, maxDamage = 2.4f, reloadTime = 1.5f, recoil = 0.6f, bloom = 0.35f, fullAuto = true, twoHanded = true, muzzle = "GearRifleMuzzle", sound = "HenryShootPistol" };
            }
        }
        /// <summary>
        /// Without a controller the index is 0, which falls to the default case and gives rifle
        /// stats.
        /// </summary>
        private int Index => gear ? gear.gearIndex : 0;
        private string HoldAnim => Stats(Index).twoHanded ? "GearHoldRifle" : "GearHold";
        private string FireAnim => Stats(Index).twoHanded ? "GearFireRifle" : "GearFire";

        private R6GearController gear;
        private float fireCooldown;
        private bool triggerWasDown;
        /// <summary>
        /// Starts at -1 so the first RefreshShownGear always shows a gun, since no gear index
        /// equals -1.
        /// </summary>
        private int shownIndex = -1;
        /// <summary>
        /// Negative means no reload is running; zero or more is the time left on the reload.
        /// </summary>
        private float reloadTimer = -1f;
        /// <summary>
        /// Negative means no slingshot wind-up is in progress; otherwise it holds the seconds
        /// charged so far.
        /// </summary>
        private float chargeTimer = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            gear = GetComponent<R6GearController>();
            RefreshShownGear();
            PlayCrossfade("Gesture, Override", HoldAnim, 0.1f);
            StartAimMode(2f);
            fireCooldown = drawTime;
            // Counting the trigger as already down makes a semi-auto gun wait for a fresh press,
            // so the press that opened the state doesn't also fire.
            triggerWasDown = true;

            // Entering with an empty gun that uses ammo starts the reload at once.
            if (isAuthority && !Stats(Index).infinite && gear && gear.CurrentAmmo <= 0) StartReload();
        }

        private void RefreshShownGear()
        {
            if (shownIndex == Index) return;
            shownIndex = Index;
            if (gear) gear.ShowGear(shownIndex, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody) characterBody.SetAimTimer(1f);
            fireCooldown -= Time.fixedDeltaTime;

            // The gear can change while this state is held. The new gun gets the draw delay, and
            // any reload or wind-up for the old gun is dropped.
            if (shownIndex != Index)
            {
                RefreshShownGear();
                reloadTimer = -1f;
                chargeTimer = -1f;
                fireCooldown = drawTime;
                PlayCrossfade("Gesture, Override", HoldAnim, 0.1f);
                if (isAuthority && !Stats(Index).infinite && gear && gear.CurrentAmmo <= 0) StartReload();
            }

            // The redraw above runs on every instance so the shown gun stays in sync; input,
            // firing and reloads run only on the authority.
            if (!isAuthority) return;

            var st = Stats(Index);
            // AI bodies have no trigger to read, so they hold for 0.3 s and release for 0.3 s. For
            // example, at fixedAge 0.45 the remainder is 0.45, so the trigger reads as released.
            bool holding = characterBody && !characterBody.isPlayerControlled
                ? (fixedAge % 0.6f) < 0.3f
                : inputBank && inputBank.skill1.down;

            if (reloadTimer >= 0f)
            {
                reloadTimer -= Time.fixedDeltaTime;
                // Reload finishes on the tick the timer drops below zero. That refills the gun and
                // leaves the timer negative, so later ticks take the firing branches again.
                if (reloadTimer < 0f)
                {
                    if (gear) gear.Reload();
                    PlayCrossfade("Gesture, Override", HoldAnim, 0.1f);
                    fireCooldown = 0.1f;
                }
            }
            else if (st.charge)
            {
                // slingshot: hold to wind up, release to loose a stone
                if (holding && fireCooldown <= 0f)
                {
                    // The first held tick after the cooldown starts the wind-up. Later ticks add
                    // time up to the full charge of 1.2 s divided by attack speed.
                    if (chargeTimer < 0f)
                    {
                        chargeTimer = 0f;
                        PlayCrossfade("Gesture, Override", "GearReload", "Gear.playbackRate", 1.2f / attackSpeedStat, 0.1f);
                    }
                    else chargeTimer = Mathf.Min(chargeTimer + Time.fixedDeltaTime, 1.2f / attackSpeedStat);
                }
                else if (!holding && chargeTimer >= 0f)
                {
                    float full = 1.2f / attackSpeedStat;
                    // Example at attack speed 1.5: full is 0.8, so a 0.4 s hold gives a ratio of
                    // 0.5. FireStone then deals Lerp(1.5, 9, 0.5) = 5.25 times damageStat at speed
                    // 65. The slingshot path draws no ammo.
                    float ratio = full > 0f ? Mathf.Clamp01(chargeTimer / full) : 1f;
                    chargeTimer = -1f;
                    fireCooldown = st.fireInterval / attackSpeedStat;
                    FireStone(st, ratio);
                }
            }
            else if ((st.fullAuto ? holding : (holding && !triggerWasDown)) && fireCooldown <= 0f)
            {
                // Full-auto fires on every held tick once the cooldown ends; semi-auto needs a
                // rising edge. For example, the rifle at attack speed 2 fires every 0.05 s.
                if (gear && gear.TryConsumeAmmo())
                {
                    fireCooldown = st.fireInterval / attackSpeedStat;
                    Fire(st);
                    if (!st.infinite && gear.CurrentAmmo <= 0) StartReload();
                }
                else if (!st.infinite) StartReload();
            }
            // This is updated even during a reload. A press held through the reload therefore
            // can't fire a semi-auto gun until it is released.
            triggerWasDown = holding;

            if (fixedAge >= minDuration && (!inputBank || !inputBank.skill2.down))
                outer.SetNextStateToMain();
        }

        private void StartReload()
        {
            // Returning early keeps a reload that is already running from being restarted or
            // extended.
            if (reloadTimer >= 0f) return;
            // The reload time shrinks with attack speed; for example, the shotgun's 2.4 s at
            // attack speed 1.2 becomes 2.0 s. The same time drives the reload animation's length.
            float time = Stats(Index).reloadTime / attackSpeedStat;
            reloadTimer = time;
            PlayCrossfade("Gesture, Override", "GearReload", "Gear.playbackRate", time, 0.1f);
            Util.PlaySound("HenryRoll", gameObject);
        }

        /// <summary>Launches a stone projectile in the aim direction, scaled by the charge ratio.</summary>
        private void FireStone(GunStats st, float ratio)
        {
            PlayCrossfade("Gesture, Override", FireAnim, "Gear.playbackRate", 0.4f / attackSpeedStat, 0.02f);
            bool ally = R6AllyAppearance.QuietAlly(characterBody);
            Util.PlaySound(st.sound, gameObject);
            if (isAuthority) R6Progress.NoteGunShot(gameObject, Index);
            if (!ally) EffectManager.SimpleMuzzleFlash(EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab, gameObject, st.muzzle, false);

            var aim = GetAimRay();
            // Recoil scales with the charge ratio, so a quick tap barely kicks.
            AddRecoil(-0.8f * st.recoil * ratio, -1.6f * st.recoil * ratio, -0.4f * st.recoil * ratio, 0.4f * st.recoil * ratio);
            float damage = Mathf.Lerp(st.minDamage, st.maxDamage, ratio) * damageStat;
            float speed = Mathf.Lerp(35f, 95f, ratio);
            Vector3 origin = aim.origin;
            var muzzleT = FindModelChild(st.muzzle);
            // The stone leaves from the muzzle child when the model has one, but it still flies
            // along the aim direction.
            if (muzzleT) origin = muzzleT.position;
            ProjectileManager.instance.FireProjectile(
                HenryAssets.stoneProjectilePrefab, origin, Util.QuaternionSafeLookRotation(aim.direction),
                gameObject, damage, 0f, RollCrit(), DamageColorIndex.Default, null, speed);
        }

        private void Fire(GunStats st)
        {
            // The fire animation lasts twice the fire interval, capped at 0.5 s, divided by attack
            // speed. For example, the pistol gets 0.3 s and the shotgun gets 0.5 s.
            PlayCrossfade("Gesture, Override", FireAnim, "Gear.playbackRate", Mathf.Min(0.5f, st.fireInterval * 2f) / attackSpeedStat, 0.02f);
            bool ally = R6AllyAppearance.QuietAlly(characterBody);
            Util.PlaySound(st.sound, gameObject);
            if (isAuthority) R6Progress.NoteGunShot(gameObject, Index);
            if (!ally) EffectManager.SimpleMuzzleFlash(EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab, gameObject, st.muzzle, false);

            var aim = GetAimRay();
            AddRecoil(-0.6f * st.recoil, -1.2f * st.recoil, -0.3f * st.recoil, 0.3f * st.recoil);
            characterBody.AddSpreadBloom(st.bloom);
            // Damage is rolled once per attack, so all 12 shotgun pellets deal the same amount.
            int pellets = Mathf.Max(1, st.pellets);
            var bullet = new BulletAttack
            {
                bulletCount = (uint)pellets,
                aimVector = aim.direction,
                origin = aim.origin,
                damage = UnityEngine.Random.Range(st.minDamage, st.maxDamage) * damageStat,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericSecondary,
                falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                maxDistance = st.range > 0f ? st.range : 250f,
                force = 300f,
                hitMask = LayerIndex.CommonMasks.bullet,
                minSpread = 0f,
                maxSpread = pellets > 1 ? 7.8f + characterBody.spreadBloomAngle : characterBody.spreadBloomAngle,
                isCrit = RollCrit(),
                owner = gameObject,
                muzzleName = st.muzzle,
                smartCollision = true,
                procChainMask = default,
                procCoefficient = 1f,
                radius = 0.3f,
                sniper = false,
                stopperMask = st.pierce ? LayerIndex.world.mask : LayerIndex.CommonMasks.bullet,
                weapon = null,
                tracerEffectPrefab = ally ? null : Shoot.tracerEffectPrefab,
                spreadPitchScale = 1f,
                spreadYawScale = 1f,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                hitEffectPrefab = EntityStates.Commando.CommandoWeapon.FirePistol2.hitEffectPrefab
            };
            // Multi-pellet shots add a fixed 7.8 degree cone on top of the current bloom; single
            // shots spread only by bloom.
            bullet.Fire();
        }

        public override void OnExit()
        {
            chargeTimer = -1f;
            // Gear index 0 with false puts the shown gun away when the state ends.
            if (gear) gear.ShowGear(0, false);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.15f);
            base.OnExit();
        }

        /// <summary>
        /// The held weapon can only be interrupted by states of PrioritySkill or higher.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>Steps to the next gear piece.</summary>
    public class SwapGear : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var gear = GetComponent<R6GearController>();
            // Cycles the gear on entry. A GearGun still running on another state machine sees the
            // new index on its next tick and redraws.
            if (gear) gear.Cycle();
            Util.PlaySound("HenryRoll", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The swap lasts 0.1 s and can be interrupted by any state.
            if (isAuthority && fixedAge >= 0.1f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>Dodge: plain roll plus the progress tally and brief invincibility.</summary>
    public class R6Dash : Roll
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Only player-controlled bodies count toward the dash tally.
            if (isAuthority && characterBody && characterBody.isPlayerControlled)
                R6Progress.NoteDash();
            // The invincibility buff is applied only on the server and lasts as long as the roll.
            if (NetworkServer.active && characterBody)
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, duration);
        }
    }
}
