/*
 * Builds an inactive flame template by copying the "Smoke" particle system from a given muzzle
 * prefab under a new root. The copy is recolored with EldritchFireVisuals and retuned into a
 * small, continuous, upward-drifting local-space emitter, and the root gets a point light that
 * starts at zero intensity. Returns null when the muzzle or its Smoke child is missing.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerSelectionVisuals
    {
        public static GameObject Create(GameObject fireMuzzle)
        {
            if (!fireMuzzle) return null;
            ParticleSystem original = null;
            foreach (ParticleSystem candidate in fireMuzzle.GetComponentsInChildren<ParticleSystem>(true))
                if (candidate.name == "Smoke") { original = candidate; break; }
            if (original == null) return null;

            GameObject varietyRoot = new GameObject("InvokerSelectionFlame");
            // Deactivating the root first keeps the copy inactive in the hierarchy, so it does not
            // start playing while being set up or while it serves as a template.
            varietyRoot.SetActive(false);
            ParticleSystem root = Object.Instantiate(original, varietyRoot.transform, false);
            root.transform.localPosition = Vector3.zero; root.transform.localRotation = Quaternion.identity; root.transform.localScale = Vector3.one;
            root.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            EldritchFireVisuals.Recolor(varietyRoot);

            var main = root.main;
            main.loop = true; main.duration = 1f; main.playOnAwake = false; main.startDelay = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.18f, .30f);
            main.startSize = new ParticleSystem.MinMaxCurve(.080f, .160f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.040f, .12f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // An empty burst array removes any inherited bursts, leaving only the steady rate of
            // 32 particles per second.
            var emission = root.emission; emission.enabled = true; emission.SetBursts(new ParticleSystem.Burst[0]);
            emission.rateOverTime = 32f;
            var shape = root.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .035f;
            var velocity = root.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
            // The only drift is 0.13 per second along local up.
            velocity.x = 0f; velocity.y = .13f; velocity.z = 0f;
            var force = root.forceOverLifetime; force.enabled = false;
            var trails = root.trails; trails.enabled = false;
            root.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;

            var light = varietyRoot.AddComponent<Light>();
            // The light starts dark and casts no shadows.
            light.type = LightType.Point; light.range = .8f; light.intensity = 0f;
            light.color = new Color(1f, .15f, .58f); light.shadows = LightShadows.None;
            return varietyRoot;
        }
    }
}
