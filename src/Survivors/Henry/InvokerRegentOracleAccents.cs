/*
 * Copies accent materials and particle colours from a tinted duplicate onto another object,
 * pairing renderers by their index in each hierarchy. Only the fire renderer and renderers whose
 * copy uses a legacy additive particle shader change.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerRegentOracleAccents
    {
        internal static void Apply(GameObject oracle, GameObject pink)
        {
            Renderer[] orr = oracle.GetComponentsInChildren<Renderer>(true);
            Renderer[] prr = pink.GetComponentsInChildren<Renderer>(true);

            for (int i = 0; i < orr.Length; i++)
            {
                Renderer orig = orr[i];
                // Index pairing assumes both hierarchies hold renderers in the same order; a
                // shorter pink array throws.
                Renderer copy = prr[i];

                Material m = copy.sharedMaterial;
                bool isFire = orig.name == "Fire, Electric";
                // Unity's implicit bool check makes this false when the material or shader is
                // missing or destroyed.
                bool isAdd = m && m.shader && m.shader.name.StartsWith("Legacy Shaders/Particles/Additive", StringComparison.Ordinal);

                if (!isFire && !isAdd)
                    continue;

                orig.sharedMaterials = copy.sharedMaterials;

                ParticleSystem oPs = orig.GetComponent<ParticleSystem>();
                ParticleSystem pPs = copy.GetComponent<ParticleSystem>();

                if (oPs && pPs)
                {
                    // Particle module structs act as handles to the live system, so setting them
                    // through locals updates oPs.
                    var oMain = oPs.main;
                    oMain.startColor = pPs.main.startColor;

                    var oClo = oPs.colorOverLifetime;
                    oClo.color = pPs.colorOverLifetime.color;

                    var oCbs = oPs.colorBySpeed;
                    oCbs.color = pPs.colorBySpeed.color;

                    var ot = oPs.trails;
                    ot.colorOverLifetime = pPs.trails.colorOverLifetime;
                    ot.colorOverTrail = pPs.trails.colorOverTrail;
                }
            }
        }
    }
}
