using EntityStates;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // The template's bomb throw, registered as a state and never entered here.
    public class ThrowBomb : GenericProjectileBaseState
    {
    }
}
