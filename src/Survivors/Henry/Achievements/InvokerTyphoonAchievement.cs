/*
 * Grants the achievement when this client sees a run won on a difficulty that an optional plugin
 * registers, found by reflection. The game-over handler is attached only while the body
 * requirement holds, so runs as other survivors never reach the check. IsTyphoon finds the plugin
 * in the chainloader, reads a static field from a type in its assembly, then reads that object's
 * DifficultyIndex property and compares it with the run's difficulty. A missing plugin, type,
 * field or property, or a thrown exception, gives false.
 */
using System;
using BepInEx.Bootstrap;
using EvriNia.Modules.Characters;
using RoR2;
using RoR2.Achievements;

namespace EvriNia.Survivors.Henry.Achievements
{
    /// <summary>Grants when a run as the survivor is won on the optional Typhoon difficulty.</summary>
    [RegisterAchievement(InvokerTyphoonAchievement.identifier, InvokerTyphoonAchievement.unlockableIdentifier,
        null, 10, null)]
    public sealed class InvokerTyphoonAchievement : BaseAchievement
    {
        public const string identifier = "MELVEMEX_HENRY_typhoonAchievement";
        public const string unlockableIdentifier = "MELVEMEX_HENRY_typhoonUnlockable";

        public override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName);

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Attached after the base call and detached before the base call below, so the handler
            // is live only while the requirement holds.
            Run.onClientGameOverGlobal += OnGameOver;
        }

        public override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnGameOver;
            base.OnBodyRequirementBroken();
        }

        void OnGameOver(Run run, RunReport report)
        {
            // Losses, runs with no ending and reports with no rule book all return before the
            // difficulty lookup.
            if (report == null || !report.gameEnding || !report.gameEnding.isWin || report.ruleBook == null) { return; }
            if (IsTyphoon(report.ruleBook.FindDifficulty())) { Grant(); }
        }

        internal static bool IsTyphoon(DifficultyIndex difficulty)
        {
            // Without the optional plugin, no difficulty counts as Typhoon.
            if (!Chainloader.PluginInfos.TryGetValue("com.TeamMoonstorm", out BepInEx.PluginInfo plugin) ||
                plugin.Instance == null) { return false; }
            try
            {
                // The null-conditional chain turns a missing type or field into null instead of an
                // exception; NonPublic lets a private static field match too.
                object definition = plugin.Instance.GetType().Assembly
                    .GetType("SS2.Typhoon")?
                    .GetField("sdd",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?
                    .GetValue(null);
                // A null or non-DifficultyIndex value fails the pattern below, so it yields false.
                object requestedIndex = definition?.GetType()
                    .GetProperty("DifficultyIndex")
                    ?.GetValue(definition, null);
                // A negative index means the difficulty was never registered, so it cannot match.
                return requestedIndex is DifficultyIndex requested && (int)requested >= 0 && difficulty == requested;
            }
            catch (Exception exception)
            {
                // Reflection failures, such as a throwing getter, are logged and count as not
                // Typhoon, so the game-over handler never throws.
                Log.Warning("Ashen Oracle could not resolve optional Typhoon difficulty: " + exception.Message);
                return false;
            }
        }
    }
}
