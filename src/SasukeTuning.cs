/*
 * Binds every adjustable number and switch for the character into the BepInEx config file. The
 * resulting entries are kept in static fields that other code reads through .Value. Init must run
 * once with the plugin's ConfigFile before any of those fields are read, since they stay null
 * until then. Most entries go through F, which files them under a "Prototype " section and limits
 * them to a range. Negative values and booleans are bound directly instead.
 */
using BepInEx.Configuration;

namespace EvriNia
{
    public static class SasukeTuning
    {
        /// <summary>
        /// FallEnter and FallExit are vertical velocities, negative while falling.
        /// EmpoweredChidoriBlast is the blast radius in meters for a fully charged Chidori under
        /// Curse Mark.
        /// </summary>
        public static ConfigEntry<float> FallEnter, FallExit, EmpoweredChidoriBlast;

        public static ConfigEntry<float> PunchChain, KickChain, ChidoriBlast, ChargePower, SprintReference;
        public static ConfigEntry<bool> Chunin;
        public static ConfigEntry<bool> CooldownAtEnd;
        public static ConfigEntry<float> LightningReach, DustDistance, CurseReveal;
        public static ConfigEntry<float> Punch, Kick, Heel, MeleeRadius, MeleeProc;
        public static ConfigEntry<float> FireDamage, FireCooldown, FireSpeed, FireLifetime, FireRadius, FireProc;
        public static ConfigEntry<float> ChargeSeconds, ChidoriMin, ChidoriMax, ChidoriSpeed, ChidoriCooldown, ChidoriRadius, ChidoriProc;
        public static ConfigEntry<float> CurseDuration, CurseCooldown, CurseDamage, CurseSpeed, CurseFireDamage, CurseFireRadius;
        public static ConfigEntry<float> CurseFireSize;

        public static void Init(ConfigFile c)
        {
            // Bound directly because these defaults are negative, and F's 0.01 to 500 range would
            // not admit them.
            FallEnter = c.Bind("Presentation", "FastFallEnterVelocity", -8f, "Enter overhead-arm fall below this vertical velocity; physics unchanged.");
            // With -8 to enter and -5 to exit, a fall at -6 keeps whichever state it already had,
            // so the pose does not flicker around a single threshold.
            FallExit = c.Bind("Presentation", "FastFallExitVelocity", -5f, "Exit fast falling above this vertical velocity (hysteresis).");
            PunchChain = F(c, "Primary", "PunchChainTime", 0.72f);
            KickChain = F(c, "Primary", "KickChainTime", 0.68f);
            ChidoriBlast = F(c, "Chidori", "ImpactBlastRadius", 4.5f);
            ChargePower = F(c, "Chidori", "ChargeDamageExponent", 2f);
            SprintReference = F(c, "Movement", "SprintReferenceSpeed", 6.5f);
            EmpoweredChidoriBlast = F(c, "Chidori", "CurseFullChargeBlastRadius", 9f);
            // Lands in the same "Prototype Chidori" section that F gives the other Chidori
            // entries, but without a range.
            CooldownAtEnd = c.Bind("Prototype Chidori", "CooldownStartsOnExit", true, "True: cooldown starts after carry/strike/recovery or interruption. False: starts on activation. No charge/carry duration cap.");
            LightningReach = F(c, "Effects", "LightningReach", 3.6f);
            DustDistance = F(c, "Effects", "TerrainProximity", 0.8f);
            CurseReveal = F(c, "Effects", "CurseRevealSeconds", 2f);
            Chunin = c.Bind("Presentation", "ChuninCostume", false, "Restart to select the black Chunin costume. Both approved assets are bundled.");

            Punch = F(c, "Primary", "PunchDamage", 2.5f);
            Kick = F(c, "Primary", "KickDamage", 3f);
            Heel = F(c, "Primary", "HeelDamage", 4.5f);
            MeleeRadius = F(c, "Primary", "HitRadius", 1.5f);
            MeleeProc = F(c, "Primary", "Proc", 1.0f);

            FireDamage = F(c, "Fireball", "Damage", 14f);
            FireCooldown = F(c, "Fireball", "Cooldown", 8f);
            FireSpeed = F(c, "Fireball", "Speed", 65f);
            FireLifetime = F(c, "Fireball", "Lifetime", 6f);
            FireRadius = F(c, "Fireball", "ExplosionRadius", 11f);
            FireProc = F(c, "Fireball", "Proc", 1.0f);

            ChargeSeconds = F(c, "Chidori", "FullChargeSeconds", 3f);
            ChidoriMin = F(c, "Chidori", "MinDamage", 5f);
            ChidoriMax = F(c, "Chidori", "MaxDamage", 45f);
            ChidoriSpeed = F(c, "Chidori", "CarrySpeedBonus", 1.2f);
            ChidoriCooldown = F(c, "Chidori", "Cooldown", 10f);
            ChidoriRadius = F(c, "Chidori", "ContactRadius", 1.8f);
            ChidoriProc = F(c, "Chidori", "Proc", 1.0f);

            CurseDuration = F(c, "CurseMark", "Duration", 30f);
            CurseCooldown = F(c, "CurseMark", "Cooldown", 60f);
            // Bonuses are fractions: 0.35 means +35% damage, which is how SasukeText prints them.
            CurseDamage = F(c, "CurseMark", "GlobalDamageBonus", 0.35f);
            CurseSpeed = F(c, "CurseMark", "SpeedBonus", 0.30f);
            CurseFireDamage = F(c, "CurseMark", "AdditionalFireballMultiplier", 1.30f);
            CurseFireRadius = F(c, "CurseMark", "FireballRadiusMultiplier", 1.40f);
            CurseFireSize = F(c, "CurseMark", "FireballVisualScale", 1.50f);
        }

        /// <summary>
        /// Prefixes the section, so "Primary" is stored as "Prototype Primary". Every entry gets
        /// the same description and a 0.01 to 500 AcceptableValueRange, which BepInEx applies to
        /// the stored value.
        /// </summary>
        static ConfigEntry<float> F(ConfigFile c, string section, string name, float value)
        {
            return c.Bind("Prototype " + section, name, value, new ConfigDescription("First-playtest default. Restart after editing. Damage values are coefficients of body damage; bonuses are additive stat multipliers.", new AcceptableValueRange<float>(0.01f, 500f)));
        }
    }
}
