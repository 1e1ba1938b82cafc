using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // The template's pistol shot, never entered here. Its tracer is shared by the R6 guns (GearGun, MultiFire,
    // R6DomainExpansion).
    public class Shoot : BaseSkillState
    {
        public static GameObject tracerEffectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGoldGat");
    }
}
