/*
 * Binds Danny's gun, dive, jetpack, rocket-jump and slide settings to a BepInEx config file and
 * exposes each one as a static read-only property. Initialize must run once with the plugin's
 * ConfigFile. It first binds every float entry through Float, then runs Upgrade013Defaults, which
 * reads several of those entries and so depends on them being bound first, and finally binds the
 * magazine size. Until Initialize runs, every property returns its hard-coded fallback, which
 * matches the default passed to Bind, so callers get the same numbers before and after binding
 * unless the file holds other values.
 */
using BepInEx.Configuration;
using System;

namespace EvriNia.Survivors.Danny
{
    /// <summary>Danny firearm, dive, jetpack and slide tuning bound to the configuration file.</summary>
    public static class DannyTuning
    {
        /// <summary>
        /// Entries stay null until Initialize assigns them, and each one is read only through its
        /// matching property below.
        /// </summary>
        static ConfigEntry<float> diveRadius, diveSpeed, diveDamage, diveHeatDamage, chargeTime;
        static ConfigEntry<float> normalDamage, chargedDamage, blastRadius, rocketForce, rocketReach;
        static ConfigEntry<float> reloadTime, projectileSpeed;
        static ConfigEntry<float> diveCap, diveHeight, diveAngle, launchReachScale, jetBraking;
        static ConfigEntry<int> magazine;
        static ConfigEntry<float> idleReload, jetTakeoff, jetAscent, jetAcceleration, shotRecovery;
        static ConfigEntry<float> slideMinimum, slideMultiplier, slideBonus, slideDeceleration, slideDuration, slideSteering;
        /// <summary>
        /// Each property reads its entry through ?. and ??, so a read before Initialize yields the
        /// literal fallback instead of throwing; keep these literals equal to the defaults passed
        /// in Initialize.
        /// </summary>
        public static float RocketReachScale => launchReachScale?.Value ?? 0.8f;
        public static float JetBrakeAcceleration => jetBraking?.Value ?? 110f;
        public static float DiveMaximumRadius => diveCap?.Value ?? 28f;
        public static float DiveHeightForMaximum => diveHeight?.Value ?? 80f;
        public static float DiveMinimumAngle => diveAngle?.Value ?? 12f;
        public static float IdleReloadSeconds => idleReload?.Value ?? 2f;
        public static float JetTakeoffSpeed => jetTakeoff?.Value ?? 16f;
        public static float JetAscentSpeed => jetAscent?.Value ?? 8f;
        public static float JetAcceleration => jetAcceleration?.Value ?? 60f;
        public static float ChargedRecovery => shotRecovery?.Value ?? 0.5f;
        public static float SlideMinimum => slideMinimum?.Value ?? 14f;
        public static float SlideMultiplier => slideMultiplier?.Value ?? 1.3f;
        public static float SlideBonus => slideBonus?.Value ?? 4f;
        public static float SlideDeceleration => slideDeceleration?.Value ?? 12f;
        public static float SlideDuration => slideDuration?.Value ?? 2.2f;
        public static float SlideSteering => slideSteering?.Value ?? 70f;
        public static float DiveRadius => diveRadius?.Value ?? 10f;
        public static float DiveSpeed => diveSpeed?.Value ?? 75f;
        public static float DiveBaseDamage => diveDamage?.Value ?? 2f;
        public static float DiveHeatBonus => diveHeatDamage?.Value ?? 5f;
        public static float ChargeSeconds => chargeTime?.Value ?? 0.8f;
        public static float NormalDamage => normalDamage?.Value ?? 2f;
        public static float ChargedDamage => chargedDamage?.Value ?? 6f;
        public static float ChargedRadius => blastRadius?.Value ?? 6.5f;
        public static float RocketForce => rocketForce?.Value ?? 31f;
        public static float RocketExtraReach => rocketReach?.Value ?? 9.5f;
        public static float ReloadSeconds => reloadTime?.Value ?? 2f;
        public static float ProjectileSpeed => projectileSpeed?.Value ?? 66f;
        public static int MagazineSize => magazine?.Value ?? 14;

        /// <summary>
        /// Upgrade013Defaults must follow the float bindings it inspects (blast radius, rocket
        /// force and reach, the slide entries and the damage entries), or it would dereference
        /// entries that are still null.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // Section and key strings are the names stored in the config file; renaming one makes
            // BepInEx bind a fresh entry at its default instead of reading the value already
            // stored.
            launchReachScale = Float(config, "RocketJump", "SelfLaunchReachScale", 0.8f, 0.25f, 1.5f, "Self-launch reach only; does not change enemy blast radius or nearby launch force.");
            jetBraking = Float(config, "Jetpack", "OpposingLaunchBrakeAcceleration", 110f, 20f, 300f, "Horizontal acceleration when powered flight steers against launch momentum.");
            idleReload = Float(config, "Gun", "IdleReloadSeconds", 2f, 0.25f, 10f, "Start a normal reload after this long without shooting; charging and other weapon skills defer it.");
            jetTakeoff = Float(config, "Jetpack", "TakeoffSpeed", 16f, 8f, 40f, "Initial upward speed when powered flight engages or held thrust touches down.");
            jetAscent = Float(config, "Jetpack", "AscentSpeed", 8f, 3f, 20f, "Sustained climb speed after takeoff.");
            jetAcceleration = Float(config, "Jetpack", "ThrustAcceleration", 60f, 20f, 160f, "Acceleration used to catch downward movement.");
            diveCap = Float(config, "Dive", "MaximumHeightRadius", 28f, 10f, 50f, "Maximum dive blast radius; damage remains based on heat only.");
            diveHeight = Float(config, "Dive", "HeightForMaximumRadius", 80f, 10f, 200f, "Vertical drop to the selected landing point that reaches maximum radius.");
            diveAngle = Float(config, "Dive", "MinimumDownwardAngle", 12f, 8f, 40f, "Shallowest dive angle in degrees below horizontal.");
            diveRadius = Float(config, "Dive", "Radius", 10f, 1f, 40f, "Dive blast radius in metres.");
            diveSpeed = Float(config, "Dive", "Speed", 75f, 10f, 150f, "Dive travel speed. Existing flight behavior is otherwise unchanged.");
            diveDamage = Float(config, "Dive", "BaseDamageCoefficient", 2f, 0f, 50f, "Base damage multiplier, 6 means 600%.");
            diveHeatDamage = Float(config, "Dive", "FullHeatBonusCoefficient", 5f, 0f, 50f, "Extra multiplier at full heat; zero disables heat scaling.");
            chargeTime = Float(config, "Gun", "ChargeSeconds", 0.8f, 0.1f, 3f, "Time to automatically fire a full charge, before attack-speed scaling.");
            normalDamage = Float(config, "Gun", "NormalDamageCoefficient", 2f, 0.1f, 50f, "Tap bomb damage multiplier.");
            chargedDamage = Float(config, "Gun", "ChargedDamageCoefficient", 6f, 0.1f, 100f, "Full charged shot damage multiplier.");
            blastRadius = Float(config, "Gun", "ChargedBlastRadius", 6.5f, 0.5f, 15f, "Full charged explosion radius in metres.");
            rocketForce = Float(config, "RocketJump", "ImpulseSpeed", 31f, 1f, 120f, "Added velocity away from a charged explosion. Does not damage Danny.");
            rocketReach = Float(config, "RocketJump", "ExtraReach", 9.5f, 0f, 25f, "Extra self-launch reach beyond the charged explosion radius.");
            reloadTime = Float(config, "Gun", "ReloadSeconds", 2f, 0.25f, 6f, "Reload duration before attack-speed scaling.");
            projectileSpeed = Float(config, "Gun", "ProjectileSpeed", 66f, 10f, 200f, "Charged projectile speed in metres per second.");
            shotRecovery = Float(config, "Gun", "ChargedShotRecoverySeconds", 0.5f, 0.15f, 1.5f, "Minimum release grace after an automatically fired full charge; attack speed does not shorten it.");
            slideMinimum = Float(config, "RocketSlide", "MinimumLandingSpeed", 14f, 8f, 60f, "Minimum horizontal landing speed after a rocket launch. Sprint and aligned movement must be held.");
            slideMultiplier = Float(config, "RocketSlide", "EntrySpeedMultiplier", 1.3f, 1f, 1.5f, "Multiplier applied once to incoming horizontal landing speed.");
            slideBonus = Float(config, "RocketSlide", "EntrySpeedBonus", 4f, 0f, 15f, "Additional entry speed after the multiplier, in metres per second.");
            slideDeceleration = Float(config, "RocketSlide", "Deceleration", 12f, 2f, 50f, "Slide speed lost per second; returns to normal sprint instead of chaining boosts.");
            slideDuration = Float(config, "RocketSlide", "MaximumSeconds", 2.2f, 0.3f, 4f, "Maximum slide duration; release sprint or jump to exit sooner.");
            slideSteering = Float(config, "RocketSlide", "SteeringDegreesPerSecond", 70f, 0f, 180f, "Maximum turn rate during the slide.");
            // Runs after every entry it inspects is bound; the magazine entry bound afterwards is
            // not touched by it.
            Upgrade013Defaults(config);
            // Bound directly rather than through Float because Float only creates float entries;
            // this int entry accepts 2 to 100.
            magazine = config.Bind("Gun", "MagazineSize", 14, new ConfigDescription("Magazine capacity; full charges use two rounds.",
                new AcceptableValueRange<int>(2, 100)));
        }

        /// <summary>
        /// Rewrites a value only when the stored Balance.Revision is below a threshold and the
        /// value still equals one exact listed number, so any other value is kept. Example: a file
        /// at revision 0 with ImpulseSpeed 24 becomes 62 in the first block, then 31 in the
        /// revision-24 check, while a value of 40 stays 40.
        /// </summary>
        static void Upgrade013Defaults(ConfigFile config)
        {
            // Defaults to 0 when the key is absent, so a fresh file enters every block, but each
            // entry then holds its new default and none of the equality tests match.
            var revision = config.Bind("Balance", "Revision", 0, "Internal one-time shipped-default migration version.");
            if (revision.Value < 14)
            {
                // The comparison is exact, so a value that differs from the listed number, however
                // slightly, counts as chosen by the player and is left unchanged.
                if (blastRadius.Value == 2.5f) blastRadius.Value = 6.5f;
                if (rocketForce.Value == 24f) rocketForce.Value = 62f;
                if (rocketReach.Value == 2.75f) rocketReach.Value = 9.5f;
            }
            if (revision.Value < 17)
            {
                if (slideMultiplier.Value == 1.12f) slideMultiplier.Value = 1.3f;
                if (slideBonus.Value == 2f) slideBonus.Value = 4f;
                if (slideDeceleration.Value == 14f) slideDeceleration.Value = 12f;
                if (slideDuration.Value == 1.6f) slideDuration.Value = 2.2f;
            }
            if (revision.Value < 23)
            {
                // One-time migration of old shipped defaults; customized values are kept.
                if (diveDamage.Value == 6f) diveDamage.Value = 2f;
                if (diveHeatDamage.Value == 10f) diveHeatDamage.Value = 5f;
                if (normalDamage.Value == 2.4f) normalDamage.Value = 2f;
                if (chargedDamage.Value == 7.68f) chargedDamage.Value = 6f;
            }
            // A single check, placed after the revision-14 block, so it also catches the 62 that
            // block may have just written in the same run.
            if (revision.Value < 24 && rocketForce.Value == 62f) rocketForce.Value = 31f;
            // Math.Max raises the revision to 24 but never lowers a larger stored number, so on
            // later loads every block above is skipped.
            revision.Value = Math.Max(revision.Value, 24);
        }

        /// <summary>
        /// Every float entry gets its own description plus a min/max AcceptableValueRange; the
        /// default passed must lie inside that range.
        /// </summary>
        static ConfigEntry<float> Float(ConfigFile c, string section, string key, float value, float min, float max, string description)
            => c.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }
}
