/*
 * Makes each combat state type of the character known to the mod's content registry in one static
 * pass, then sets the dodge roll's tuning values. Nothing here keeps any state of its own: Init
 * only forwards type objects to Content.AddEntityState and writes three static fields on Roll.
 */
using EvriNia.Survivors.Henry.SkillStates;
using EvriNia.Modules;
using EvriNia.Survivors.Henry.SkillStates.R6;

namespace EvriNia.Survivors.Henry
{
    public static class HenryStates
    {
        /// <summary>
        /// Each state type is registered exactly once, so any new state class needs its own line
        /// added here.
        /// </summary>
        public static void Init()
        {
            // add states to the game - this lets the game know they exist. if you don't do this, the game can't do anything with them
            Content.AddEntityState(typeof(SlashCombo));
            Content.AddEntityState(typeof(Shoot));
            Content.AddEntityState(typeof(Roll));
            Content.AddEntityState(typeof(ThrowBomb));

            Content.AddEntityState(typeof(ChargePunch));
            Content.AddEntityState(typeof(PunchAttack));
            Content.AddEntityState(typeof(GearGun));
            Content.AddEntityState(typeof(SwapGear));
            Content.AddEntityState(typeof(R6Dash));
            Content.AddEntityState(typeof(R6DeathState));
            Content.AddEntityState(typeof(RapidPunch));
            Content.AddEntityState(typeof(R6BombJump));
            Content.AddEntityState(typeof(FullPowerPunch));
            Content.AddEntityState(typeof(FullPowerPunchAttack));
            Content.AddEntityState(typeof(SummonAllies));
            Content.AddEntityState(typeof(ClassicSwordSwing));
            Content.AddEntityState(typeof(R6GuardState));
            Content.AddEntityState(typeof(R6DomainExpansion));
            Content.AddEntityState(typeof(R6Grapple));
            Content.AddEntityState(typeof(R6PipeSwing));
            Content.AddEntityState(typeof(R6Unstoppable));
            Content.AddEntityState(typeof(R6UnstoppableLock));

            // setting variables for a state is most easily done in a static Init void like this
            Roll.duration = 0.3f;
            // Duration, initial speed coefficient and final speed coefficient are static fields of
            // Roll, so these three assignments set the same values for every Roll the game runs.
            Roll.initialSpeedCoefficient = 7f;
            Roll.finalSpeedCoefficient = 3f;

        }
    }
}
