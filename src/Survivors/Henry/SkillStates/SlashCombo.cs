using EvriNia.Modules.BaseStates;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // The template's sword combo, registered as a state and never entered here.
    public class SlashCombo : BaseMeleeAttack
    {
    }
}
