/*
 * Writes fixed shader properties onto the material, with a warmer, dimmer color and lower specular
 * strength when summon is true. Normal strength, smoothness and emission power are zeroed in both
 * cases.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    public static class InvokerMaterialTuning
    {
        public static void Apply(Material material, bool summon)
        {
            material.SetColor("_Color", summon
                ? new Color(0.84f, 0.79f, 0.71f, 1f)
                : new Color(1.10f, 1.08f, 1.13f, 1f));
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_SpecularStrength", summon ? 0.14f : 0.32f);
            material.SetFloat("_SpecularExponent", 5f);
            material.SetFloat("_Smoothness", 0f);
            material.SetFloat("_EmPower", 0f);
        }
    }
}
