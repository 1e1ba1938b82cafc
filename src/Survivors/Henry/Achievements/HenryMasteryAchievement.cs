using EvriNia.Modules.Achievements;
using EvriNia.Modules.Characters;
using RoR2;

namespace EvriNia.Survivors.Henry.Achievements
{
    // Mastery: beat the game or obliterate on Monsoon as the R6 avatar. Unlocks the Ultimate special.
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class HenryMasteryAchievement : BaseMasteryAchievement
    {
        public const string identifier = HenrySurvivor.HENRY_PREFIX + "masteryAchievement";
        public const string unlockableIdentifier = HenrySurvivor.HENRY_PREFIX + "masteryUnlockable";

        public override string RequiredCharacterBody => CharacterBase<HenrySurvivor>.instance.bodyName;

        // Monsoon's scaling value.
        public override float RequiredDifficultyCoefficient => 3f;
    }
}
