/*
 * Declares a MonoBehaviour component type with no fields or methods.
 */
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    public class UndeadMinionVisual : MonoBehaviour
    {
    }
}
