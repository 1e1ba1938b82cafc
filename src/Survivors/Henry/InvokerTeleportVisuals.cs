/*
 * Turns a teleport effect prefab into a brief one-shot puff topped by an expanding ring. Refine
 * may first copy the "Smoke" child of a fire muzzle prefab into the root, then recolors
 * everything. It stops and clears every particle system, hides stretched, mesh and "Matrix,"-named
 * ones, and retunes the rest into a single non-looping sphere burst. Lights are clamped and trail
 * renderers disabled. The hidden "Matrix, Dynamic" material is cloned with its soft-particle fade
 * switched off and drawn as a 64-point ring. InvokerTeleportRing expands that ring and fades it
 * out over 0.4 s.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerTeleportVisuals
    {
        public static void Refine(GameObject root, GameObject fireMuzzle)
        {
            if (!root) return;
            // Only the first "Smoke" system found is copied. It is renamed so the loop below can
            // spot it, and copying before Recolor and that loop lets the copy be recolored and
            // retuned too.
            if (fireMuzzle)
                foreach (ParticleSystem wisps in fireMuzzle.GetComponentsInChildren<ParticleSystem>(true))
                    if (wisps.name == "Smoke")
                    { Object.Instantiate(wisps.gameObject, root.transform, false).name = "InvokerTeleportWisps"; break; }

            EldritchFireVisuals.Recolor(root);
            Material ring = null;
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clearing removes particles already simulated, so the retuned burst starts empty.
                particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
                // Unlike the summon visuals, the material is taken even when null; the later ring
                // check handles that case.
                if (particles.name == "Matrix, Dynamic") ring = renderer.sharedMaterial;
                ParticleSystem.TrailModule t = particles.trails; t.enabled = false;
                ParticleSystem.EmissionModule emission = particles.emission;
                // Stretched, mesh and "Matrix,"-prefixed systems are treated as leftovers and
                // hidden; every other system becomes part of the puff.
                bool leftover = renderer.renderMode == ParticleSystemRenderMode.Stretch || renderer.renderMode == ParticleSystemRenderMode.Mesh || particles.name.StartsWith("Matrix,");
                renderer.enabled = !leftover; emission.enabled = !leftover;
                if (!leftover)
                {
                    // Recentering makes every kept burst start at the root's origin.
                    particles.transform.localPosition = Vector3.zero; particles.transform.localRotation = Quaternion.identity;
                    ParticleSystem.MainModule main = particles.main;
                    main.loop = false; main.duration = 0.35f; main.startDelay = 0f;
                    // These scale the prefab values; for the wisps, lifetime and size are then
                    // replaced by fixed ranges.
                    main.startLifetimeMultiplier *= 0.65f; main.startSizeMultiplier *= 0.8f;
                    if (particles.name == "InvokerTeleportWisps")
                    {
                        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.45f);
                        main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
                    }
                    // Speed is replaced rather than scaled, so every kept system drifts at
                    // 0.15–0.6.
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.6f);
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    ParticleSystem.ShapeModule shape = particles.shape; shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.35f;
                    ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
                    velocity.enabled = false; ParticleSystem.ForceOverLifetimeModule forces = particles.forceOverLifetime; forces.enabled = false;
                    // Continuous emission is zeroed, so each system emits only the burst at time
                    // 0: 14 particles for the wisps and 1 for every other system.
                    emission.rateOverTime = 0f; emission.rateOverDistance = 0f;
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(particles.name == "InvokerTeleportWisps" ? 14 : 1)) });
                }
            }

            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true)) trail.enabled = false;
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.transform.localPosition = Vector3.zero;
                // Only caps apply: a range below 3 or an intensity below 1.5 is left as is.
                light.range = Mathf.Min(light.range, 3f);
                light.intensity = Mathf.Min(light.intensity, 1.5f);
            }

            if (ring)
            {
                GameObject visual = new GameObject("InvokerTeleportRing");
                visual.transform.SetParent(root.transform, false);
                visual.transform.localPosition = new Vector3(0f, -0.87f, 0f);
                LineRenderer line = visual.AddComponent<LineRenderer>();
                // Cloning keeps the keyword and property edits below off the source material
                // shared with the prefab.
                line.sharedMaterial = new Material(ring);
                // With the soft-particle keyword off, and _InvFade raised where the shader has it,
                // the thin ring is not faded by depth where it meets the ground.
                line.sharedMaterial.DisableKeyword("SOFTPARTICLES_ON");
                if (line.sharedMaterial.HasProperty("_InvFade")) line.sharedMaterial.SetFloat("_InvFade", 15f);
                line.useWorldSpace = false; line.loop = true; line.positionCount = 64; line.widthMultiplier = 0.022f;
                for (int i = 0; i < 64; i++)
                {
                    float theta = i * Mathf.PI * 2f / 64f;
                    // Unit radius; InvokerTeleportRing's scale sets the visible radius, from 0.25
                    // to 0.85.
                    line.SetPosition(i, new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)));
                }
                visual.AddComponent<InvokerTeleportRing>();
            }
        }
    }

    /// <summary>
    /// Runs the teleport ring's 0.4 s expand-and-fade. It expects a LineRenderer on the same
    /// object.
    /// </summary>
    public sealed class InvokerTeleportRing : MonoBehaviour
    {
        public Color tint = new Color(1f, 0.38f, 0.73f, 1f);
        float age;
        void OnEnable() { age = 0f; Evaluate(0f); }
        void Update() { age += Time.deltaTime; Evaluate(age); }
        public void Evaluate(float time)
        {
            LineRenderer line = GetComponent<LineRenderer>();
            if (!line) return;
            float progress = Mathf.Clamp01(time / 0.4f);
            // Quadratic ease-out: at 0.2 s, progress is 0.5 and the scale is 0.25 + 0.6 × 0.75 =
            // 0.7.
            float scale = Mathf.Lerp(0.25f, 0.85f, 1f - (1f - progress) * (1f - progress));
            transform.localScale = new Vector3(scale, 1f, scale);
            Color color = tint;
            // Fades with the square of the remaining time: 0.65 at start, 0.1625 at the halfway
            // point, 0 at the end.
            color.a = (1f - progress) * (1f - progress) * 0.65f;
            line.startColor = line.endColor = color;
            line.enabled = progress < 1f;
        }
    }
}
