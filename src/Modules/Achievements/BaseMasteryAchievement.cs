// The mod's mastery achievement base: granted when a run played as the required body is won (or ends in
// obliteration) on a difficulty at least as hard as the required one.
using RoR2;
using RoR2.Achievements;

namespace EvriNia.Modules.Achievements
{
    public abstract class BaseMasteryAchievement : BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }

        // The difficulty's scaling value to reach: 3 is Monsoon.
        public abstract float RequiredDifficultyCoefficient { get; }

        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex(RequiredCharacterBody);
        }

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        public override void OnUninstall()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnUninstall();
        }

        private void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            bool obliterated = runReport.gameEnding.cachedName == "ObliterationEnding" || runReport.gameEnding.name == "ObliterationEnding";
            if (!runReport.gameEnding.isWin && !obliterated) return;

            DifficultyDef difficultyDef = DifficultyCatalog.GetDifficultyDef(runReport.ruleBook.FindDifficulty());
            if (difficultyDef != null && difficultyDef.scalingValue >= RequiredDifficultyCoefficient)
            {
                Grant();
            }
        }
    }
}
