/*
 * MonoBehaviour with no fields and an empty Awake, so attaching it adds no behaviour.
 */
using EvriNia.Modules;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    internal class HenryWeaponComponent : MonoBehaviour
    {
        private void Awake()
        {

        }
    }
}
