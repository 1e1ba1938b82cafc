/*
 * Creates the unlock definitions for this survivor's mastery skin and skills, and keeps each one
 * in a public static field for other code to read. Init has to run after HenrySurvivor.instance
 * and its assetBundle exist, because every entry dereferences them. Until Init runs, every field
 * is null, and so is the domainUnlockableDef alias. Each entry follows the same pattern: an
 * unlockable identifier, an achievement name token built from a matching achievement identifier,
 * and an icon sprite taken from the survivor's bundle.
 */
using R2API;
using RoR2;
using UnityEngine;
using EvriNia.Modules;
using EvriNia.Modules.Characters;

namespace EvriNia.Survivors.Henry
{
    public static class HenryUnlockables
    {
        public static UnlockableDef characterUnlockableDef;
        /// <summary>
        /// Also exposed through domainUnlockableDef, which reads this field each time it is
        /// accessed, so code that resolves the alias before Init gets null.
        /// </summary>
        public static UnlockableDef masterySkinUnlockableDef;
        public static UnlockableDef shotgunUnlockableDef;
        public static UnlockableDef rapidPunchUnlockableDef;
        public static UnlockableDef slingshotUnlockableDef;
        public static UnlockableDef bombJumpUnlockableDef;
        public static UnlockableDef fullPowerPunchUnlockableDef;
        public static UnlockableDef respawnUnlockableDef;
        public static UnlockableDef summonUnlockableDef;
        public static UnlockableDef classicSwordUnlockableDef;
        public static UnlockableDef guardUnlockableDef;
        public static UnlockableDef pipeUnlockableDef;
        public static UnlockableDef grappleUnlockableDef;
        public static UnlockableDef unstoppableUnlockableDef;
        public static UnlockableDef zentatecUnlockableDef;

        // SkinDef 참조용 별칭 (기존 참조 호환)
        public static UnlockableDef domainUnlockableDef => masterySkinUnlockableDef;

        /// <summary>
        /// Each call passes three things to Content.CreateAndAddUnlockbleDef and stores the
        /// returned def: the unlockable identifier, the name token from
        /// Tokens.GetAchievementNameToken, and the sprite. Nothing in this method checks for null,
        /// so a missing HenrySurvivor.instance or bundle throws at the first entry.
        /// </summary>
        public static void Init()
        {
            // Most pairs swap the "Unlockable" suffix for "Achievement", as in masteryUnlockable
            // with masteryAchievement; achievement hooks look these up by string, so both sides
            // must be renamed together.
            masterySkinUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_masteryUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_masteryAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texMasteryAchievement"));

            // If a sprite name is absent from the bundle, Unity's LoadAsset returns null and the
            // def is created without an icon rather than failing.
            shotgunUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_shotgunUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_shotgunAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6ShotgunIcon"));

            rapidPunchUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_rapidPunchUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_rapidPunchAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6PunchIcon"));

            slingshotUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_slingshotUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_slingshotAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6SlingshotIcon"));

            // Identifiers are plain strings, so two entries sharing one would collide in whatever
            // registry the helper feeds.
            bombJumpUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_bombJumpUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_bombJumpAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6BombJumpIcon"));

            fullPowerPunchUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_fullPowerPunchUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_fullPowerPunchAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6PunchIcon"));

            // Respawn, summon and zentatec all reuse the passive icon, and rapid punch and full
            // power punch share the punch icon, so these sprite names are not unique per unlock.
            respawnUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_respawnUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_respawnAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6PassiveIcon"));

            // Uses the same passive sprite as the respawn entry above.
            summonUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_summonUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_summonAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6PassiveIcon"));

            // The sword item code reads from the same bundle, so renaming sprites here does not
            // affect it, but renaming the bundle does.
            classicSwordUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_classicSwordUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_classicSwordAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6ClassicSwordIcon"));

            guardUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_guardUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_guardAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6GuardIcon"));

            pipeUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_pipeUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_pipeAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6PipeIcon"));

            grappleUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_grappleUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_grappleAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6GrappleIcon"));

            // Like every other entry, the result is stored in its field before the next call, so a
            // later failure leaves the earlier fields already set.
            unstoppableUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_unstoppableUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_unstoppableAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6UnstoppableIcon"));

            // The achievement name here ends in "zentatecRescueAchievement" rather than following
            // the unlockable name, so renaming one side must keep this pairing intact.
            zentatecUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "DALVANIX_HENRY_zentatecUnlockable",
                Tokens.GetAchievementNameToken("DALVANIX_HENRY_zentatecRescueAchievement"),
                HenrySurvivor.instance.assetBundle.LoadAsset<Sprite>("texR6PassiveIcon"));
        }
    }
}
