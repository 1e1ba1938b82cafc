/*
 * Switches a character preview in the menu between two outfit child objects to match the chosen
 * skin. Each LateUpdate finds the enclosing mannequin slot and reads its loadout through
 * reflection. It looks up the skin index for the named body and passes it to Apply, which shows
 * one outfit and hides the other.
 */
using EntityStates;
using RoR2;
using RoR2.SurvivorMannequins;
using System.Reflection;
using UnityEngine;

namespace EvriNia
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1812", Justification = "Unity instantiates this component reflectively.")]
    public class SasukeDisplaySkin : MonoBehaviour
    {
        /// <summary>
        /// The field is looked up by name once, public or not; if it is absent this stays null and
        /// LateUpdate returns every frame.
        /// </summary>
        private static readonly FieldInfo LoadoutField = typeof(SurvivorMannequinSlotController).GetField("currentLoadout", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private SurvivorMannequinSlotController slot;
        private Transform blue;
        private Transform black;

        private void LateUpdate()
        {
            if (!slot) slot = GetComponentInParent<SurvivorMannequinSlotController>();
            if (!slot || LoadoutField == null) return;
            var loadout = LoadoutField.GetValue(slot) as Loadout;
            if (loadout == null) return;
            Apply(loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex("YoungSasukeBody")));
        }

        public void Apply(uint index)
        {
            // Both lookups are cached, and are retried on each call until both children are found.
            if (!blue) blue = transform.Find("OriginalCostume");
            if (!black) black = transform.Find("ChuninCostume");
            if (!blue || !black) return;
            // Only skin index 1 selects ChuninCostume; 0 or any other index shows OriginalCostume.
            bool chunin = index == 1u;
            // SetActive is called only when the state differs; for index 1 an active blue outfit
            // matches chunin=true and is turned off.
            if (blue.gameObject.activeSelf == chunin) blue.gameObject.SetActive(!chunin);
            if (black.gameObject.activeSelf != chunin) black.gameObject.SetActive(chunin);
        }
    }
}
