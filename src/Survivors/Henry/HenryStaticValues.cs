/*
 * Holds the tuning constants for two static classes: three damage coefficients in the first, and a
 * larger set in the second grouped under its own section comments (punch, rifle, pistol, sling,
 * rapid punches, shotgun, bomb jump, full power, respawn, summon, sword item, guard, ally
 * appearance, domain). There is no logic or state here. Every member is a C# const, so its value
 * is copied into each assembly that reads it at compile time, and a change only reaches those
 * readers once they are rebuilt.
 */
namespace EvriNia.Survivors.Henry
{
    public static class HenryStaticValues
    {
        public const float swordDamageCoefficient = 2.8f;
        public const float gunDamageCoefficient = 4.2f;
        public const float bombDamageCoefficient = 16f;
    }

    /// <summary>
    /// Plain floats and ints with no derived members, so a pair such as a min and max is not
    /// checked against itself here; keeping the min at or below the max is up to whoever edits
    /// these.
    /// </summary>
    public static class R6StaticValues
    {
        // PUNCH
        public const float punchMinDamage = 2.4f;
        public const float punchMaxDamage = 8f;

        // RIFLE
        public const int rifleMagazine = 20;
        public const float rifleMinDamage = 1.2f;
        public const float rifleMaxDamage = 2.4f;

        /// <summary>
        /// At 0.1 s between shots, a full 20-round magazine empties in 20 × 0.1 = 2 s of continuous
        /// fire. The 1.5 s reload comes after that.
        /// </summary>
        public const float rifleFireInterval = 0.1f;
        public const float rifleReloadTime = 1.5f;

        // PISTOL
        public const int pistolMagazine = 7;
        public const float pistolDamageMultiplier = 2f;
        public const float pistolFireInterval = 0.15f;
        public const float pistolReloadTime = 1.2f;

        // SLING (charge for damage)
        public const int slingMagazine = 1;
        public const float slingMinDamage = 1.5f;
        public const float slingMaxDamage = 9f;
        /// <summary>
        /// The charge time sits beside two ranges: damage from 1.5 to 9 (a 6× spread) and speed
        /// from 35 to 95.
        /// </summary>
        public const float slingChargeTime = 1.2f;
        public const float slingMinSpeed = 35f;
        public const float slingMaxSpeed = 95f;
        public const float slingFireInterval = 0.2f;

        // RAPID PUNCHES
        public const float rapidPunchDamage = 0.5f;
        public const float rapidPunchDuration = 0.23f;
        public const float rapidPunchCooldown = 0.05f;

        // SHOTGUN
        public const int shotgunMagazine = 6;
        /// <summary>
        /// Twelve pellets at 0.75 each add up to 12 × 0.75 = 9 when every pellet lands, which
        /// equals slingMaxDamage.
        /// </summary>
        public const int shotgunPellets = 12;
        public const float shotgunPelletDamage = 0.75f;
        public const float shotgunSpread = 7.8f;
        public const float shotgunFireInterval = 0.85f;
        public const float shotgunReloadTime = 2.4f;
        public const float shotgunRange = 60f;

        /// <summary>
        /// A scale of 1 leaves any value it multiplies unchanged.
        /// </summary>
        public const float multiFireDamageScale = 1f;

        // BOMB JUMP
        public const float bombJumpCooldown = 6f;
        public const float bombJumpWindup = 0.25f;
        public const float bombJumpDamage = 4f;
        public const float bombJumpRadius = 10f;
        public const float bombJumpForce = 1500f;

        /// <summary>
        /// Applied to bombJumpDamage, this scale gives 4 × 0.25 = 1.
        /// </summary>
        public const float bombJumpSelfDamageScale = 0.25f;
        public const bool bombJumpSelfNonLethal = true;

        public const float bombJumpUpSpeed = 24f;
        public const float bombJumpForwardSpeed = 16f;
        public const float bombJumpFlipTime = 0.7f;

        /// <summary>
        /// The unlock thresholds in this class are whole-number counts: 75 here, 100 for full
        /// power, 25 for respawn, 25 for summon and 50000 for guard.
        /// </summary>
        public const int bombJumpUnlockDashes = 75;

        // FULL POWER
        public const float fullPowerWindup = 2.2f;
        public const float fullPowerDamage = 20f;
        public const float fullPowerCooldown = 4.5f;
        public const float fullPowerPushForce = 1000f;
        public const float fullPowerFlingSpeed = 45f;
        public const float fullPowerFlingUp = 0.5f;
        public const int fullPowerUnlockKills = 100;

        // RESPAWN
        public const float respawnDelay = 3f;
        /// <summary>
        /// A fraction between 0 and 1; 0.5 is half.
        /// </summary>
        public const float respawnHealthFraction = 0.5f;
        public const float respawnInvincibleTime = 2f;
        public const int respawnUnlockDeaths = 25;

        // SUMMON
        public const float summonCooldown = 35f;
        /// <summary>
        /// With two per use and a cap of four alive, two uses reach the cap.
        /// </summary>
        public const int summonPerUse = 2;
        public const int summonMaxAlive = 4;
        public const float summonHealthScale = 0.5f;      // half health
        public const float summonDamageScale = 0.5f;
        public const float summonEngageDistance = 80f;
        public const float summonShootDistance = 55f;
        public const float summonLeashDistance = 75f;
        public const float summonFollowDistance = 14f;
        public const int summonUnlockGooboUses = 25;

        public const bool summonRandomSkills = true;
        public const bool summonRandomUnlockedOnly = false;

        // SWORD ITEM
        public const float swordDamage = 1f;
        public const float swordFinisherDamage = 2.5f;
        public const float swordSwingDuration = 0.45f;
        public const float swordFinisherDuration = 0.7f;
        public const float swordComboCooldown = 2f;
        public const float swordComboResetTime = 1f;

        public const int swordItemAllies = 2;
        public const float swordItemRespawnTime = 35f;

        // GUARD
        public const float guardDamageReduction = 0.6f;
        public const float guardMoveSlow = 0.4f;
        public const float guardParryWindow = 0.25f;

        // Guard counter
        public const float guardCounterDamage = 4f;
        public const float guardCounterRange = 6f;
        /// <summary>
        /// A 30-degree half angle on each side of the facing makes a 60-degree cone in total,
        /// reaching out to guardCounterRange (6).
        /// </summary>
        public const float guardCounterHalfAngle = 30f;

        public const float guardReflectDamage = 4f;
        public const float guardCounterStun = 1f;
        public const float guardCounterHitDelay = 0.25f;
        public const float guardCooldown = 1f;
        public const int guardUnlockFistDamage = 50000;

        // ALLY APPEARANCE
        public const float allyModelScale = 0.5f;
        public const float allySpawnRadius = 5f;
        public const bool allyQuietEffects = true;
        public const float allySoundVolume = 0.5f;
        public const bool allyNoBombJump = true;
        public const bool allyHideItems = true;

        // DOMAIN
        public const float domainCooldown = 35f;
        public const float domainCutsceneTime = 1.6f;

        // Fist
        public const float domainFistWindup = 0.5f;
        public const float domainFistRange = 60f;
        public const float domainFistWidth = 6f;
        public const float domainFistWaveSpeed = 200f;
        public const float domainFistDamage = 30f;

        // Gun
        public const float domainGunDuration = 2f;
        /// <summary>
        /// Over a 2 s duration at 0.05 s per shot, that is 2 / 0.05 = 40 shots, or 40 × 0.8 = 32
        /// damage if every shot hits.
        /// </summary>
        public const float domainGunInterval = 0.05f;
        public const float domainGunDamage = 0.8f;
        public const float domainGunSpread = 4f;
        public const float domainGunRange = 200f;

        // Slash
        public const int domainSlashCount = 12;
        /// <summary>
        /// Twelve slashes spaced 0.12 s apart take 11 × 0.12 = 1.32 s from the first slash to the
        /// last.
        /// </summary>
        public const float domainSlashInterval = 0.12f;
        public const float domainSlashSpeed = 60f;
        public const float domainSlashRange = 45f;
        public const float domainSlashHitRadius = 3.5f;
        public const float domainSlashDamage = 2.5f;
        public const float domainSlashFan = 15f;
        public const float domainSlashEffectSpacing = 4f;
    }
}
