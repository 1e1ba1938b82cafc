/*
 * Holds the tunable numbers for the Salvo mine skill as BepInEx config entries, each held to a
 * min–max range, and exposes them as read-only properties. Until Initialize binds the entries,
 * every property returns its hard-coded default through a null check. Initialize also rewrites
 * specific saved values once, tracked by a stored revision number.
 */
namespace EvriNia.Survivors.Danny
{
    using BepInEx.Configuration;

    public static class DannySalvoTuning
    {
        static ConfigEntry<float> cooldown, damage, radius, arm, lifetime,
            markDuration, bonus, slowDuration, range, spacing;
        /// <summary>
        /// Each fallback matches the default passed to Bind, so the values are the same whether or
        /// not Initialize has run.
        /// </summary>
        public static float Cooldown => cooldown?.Value ?? 12f;
        public static float Damage => damage?.Value ?? 2f;
        public static float Radius => radius?.Value ?? 5.5f;
        public static float ArmSeconds => arm?.Value ?? 0.3f;
        public static float Lifetime => lifetime?.Value ?? 6f;
        public static float MarkSeconds => markDuration?.Value ?? 10f;
        public static float MarkDamage => bonus?.Value ?? 3f;
        public static float SlowSeconds => slowDuration?.Value ?? 1.5f;
        public static float Range => range?.Value ?? 65f;
        public static float Spacing => spacing?.Value ?? 10f;

        public static void Initialize(ConfigFile c)
        {
            cooldown = Bind(c, "Cooldown", 12f, 2, 60, "RoR2 cooldown. Installed Deadlock base cooldown is 25 seconds.");
            damage = Bind(c, "MineDamageCoefficient", 2f, 0.1f, 20, "Damage per mine; 2.7 means 270%. Three mines per cast, 0.6 proc coefficient each.");
            radius = Bind(c, "MineRadius", 5.5f, 1, 10, "Mine blast and proximity radius in metres.");
            arm = Bind(c, "ArmSeconds", 0.3f, 0.1f, 3, "Delay after ground impact before proximity activation.");
            lifetime = Bind(c, "GroundLifetime", 6f, 1, 15, "Mine detonates after this time on the ground.");
            markDuration = Bind(c, "MarkSeconds", 10f, 1, 30, "Owner-specific mark duration; refreshed by subsequent mine hits.");
            bonus = Bind(c, "MarkBonusDamageCoefficient", 3f, 0.1f, 30, "Bonus damage when a fully charged primary consumes your mark; no additional item procs.");
            slowDuration = Bind(c, "MarkSlowSeconds", 1.5f, 0.1f, 5, "40% slow duration after consuming a mark.");
            range = Bind(c, "AimRange", 65f, 10, 120, "Maximum horizontal aim distance for the centre of the missile line.");
            spacing = Bind(c, "MineSpacing", 10f, 4, 20, "Spacing between adjacent mines; also used by the placement preview.");
            // A revision number stored in the same file. Each block below runs only while the
            // saved number is lower, then raises it so the block never runs again.
            ConfigEntry<int> revision = c.Bind("Salvo", "BalanceRevision", 0, "Internal one-time default migration version.");
            if (revision.Value < 17)
            {
                // Only a saved value of exactly 3.5 or 35 is replaced, and any other choice is
                // kept. A fresh file starts at revision 0, so both blocks run but find nothing to
                // change, because the bound defaults already differ.
                if (radius.Value == 3.5f) radius.Value = 5.5f;
                if (range.Value == 35f) range.Value = 65f;
                revision.Value = 17;
            }
            if (revision.Value < 23)
            {
                // The same rule applies at revision 23: a damage of exactly 2.7 becomes 2, and a
                // bonus of exactly 4.5 becomes 3.
                if (damage.Value == 2.7f) damage.Value = 2f;
                if (bonus.Value == 4.5f) bonus.Value = 3f;
                revision.Value = 23;
            }
        }

        /// <summary>
        /// Every entry goes in the Salvo section, and AcceptableValueRange has BepInEx hold each
        /// value within [min, max].
        /// </summary>
        static ConfigEntry<float> Bind(ConfigFile c, string key, float value, float min, float max, string description)
            => c.Bind("Salvo", key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max)));
    }
}
