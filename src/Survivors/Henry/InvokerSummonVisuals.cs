/*
 * Reshapes a summon effect prefab and supplies the survivor portrait. Refine recolors the whole
 * hierarchy through EldritchFireVisuals, then shrinks and slows every particle system. It hides
 * the "Matrix, Dynamic" system and all stretched billboards, and reuses the hidden system's
 * material for a 64-point LineRenderer circle. An InvokerSummonRing component grows and fades that
 * circle. InvokerSurvivorPortrait tries once to decode an embedded 256×256 PNG and caches it, and
 * otherwise falls back to an asset from the given bundle.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerSummonVisuals
    {
        public static void Refine(GameObject root)
        {
            // Unity's overloaded bool check, so both a null root and a destroyed root stop here.
            if (!root) return;
            EldritchFireVisuals.Recolor(root);
            Material ring = null;
            // The true argument includes inactive children, so disabled parts of the prefab are
            // tuned as well.
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
                ParticleSystem.MainModule main = particles.main;
                // The ring material is captured before this system is hidden below. If several
                // systems carry the name, the last one with a material wins.
                if (particles.name == "Matrix, Dynamic" && renderer.sharedMaterial) ring = renderer.sharedMaterial;
                // The multipliers compound with any earlier ones: size becomes 0.72× and speed
                // 0.45× of the prefab's values.
                main.startSizeMultiplier *= 0.72f;
                main.startSpeedMultiplier *= 0.45f;
                if (renderer.renderMode == ParticleSystemRenderMode.Stretch)
                {
                    renderer.lengthScale = 0.35f;
                    renderer.velocityScale = 0.025f;
                    // Stretched particles get an extra halving, so their size ends at 0.72 × 0.5 =
                    // 0.36× of the original.
                    main.startSizeMultiplier *= 0.5f;
                }
                ParticleSystem.TrailModule trails = particles.trails;
                if (trails.enabled) trails.lifetime = new ParticleSystem.MinMaxCurve(0.16f);
                // Hidden systems keep existing but neither render nor emit; the drawn ring below
                // replaces the "Matrix, Dynamic" look.
                if (particles.name == "Matrix, Dynamic" || renderer.renderMode == ParticleSystemRenderMode.Stretch)
                {
                    renderer.enabled = false;
                    ParticleSystem.EmissionModule emission = particles.emission;
                    emission.enabled = false;
                }
            }
            // If no "Matrix, Dynamic" system with a material was found, no ring is built.
            if (ring)
            {
                GameObject visual = new GameObject("InvokerSummonRing");
                visual.transform.SetParent(root.transform, false);
                visual.transform.localPosition = new Vector3(0f, -1.05f, 0f);
                LineRenderer line = visual.AddComponent<LineRenderer>();
                // The captured material is assigned as is, with no clone, unlike the teleport
                // ring.
                line.sharedMaterial = ring;
                // Local space keeps the circle attached to the root, and loop closes the last
                // point back to the first.
                line.useWorldSpace = false; line.loop = true; line.positionCount = 64; line.widthMultiplier = 0.025f;
                for (int i = 0; i < 64; i++)
                {
                    // Each step is 2π/64; for example, i = 16 gives θ = π/2 and the point (0, 0,
                    // 0.8).
                    float theta = i * Mathf.PI * 2f / 64f;
                    line.SetPosition(i, new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * 0.8f);
                }
                visual.AddComponent<InvokerSummonRing>();
            }
        }
    }

    /// <summary>
    /// Animates the summon circle over 0.7 s by scaling it outward and pulsing its alpha. It
    /// expects a LineRenderer on the same object.
    /// </summary>
    public sealed class InvokerSummonRing : MonoBehaviour
    {
        public Color tint = new Color(1f, 0.38f, 0.73f, 1f);
        float age;
        /// <summary>
        /// Resetting age on enable makes a reused instance replay from the start.
        /// </summary>
        void OnEnable() { age = 0f; Evaluate(0f); }
        void Update() { age += Time.deltaTime; Evaluate(age); }
        public void Evaluate(float time)
        {
            LineRenderer line = GetComponent<LineRenderer>();
            if (!line) return;
            float progress = Mathf.Clamp01(time / 0.7f);
            // Quadratic ease-out: at 0.35 s, progress is 0.5, the eased value is 0.75, and the
            // scale is 0.3 + 0.85 × 0.75 ≈ 0.94.
            float scale = Mathf.Lerp(0.3f, 1.15f, 1f - (1f - progress) * (1f - progress));
            transform.localScale = new Vector3(scale, 1f, scale);
            // Alpha follows a sine arch: 0 at start and end, peaking at 0.75 halfway.
            Color color = tint; color.a = Mathf.Sin(progress * Mathf.PI) * 0.75f;
            line.startColor = line.endColor = color;
            // Once 0.7 s has passed the line is hidden, but Update keeps running.
            line.enabled = progress < 1f;
        }
    }

    internal static class InvokerSurvivorPortrait
    {
        static Texture2D portrait;
        /// <summary>
        /// Set on the first call, so decoding is attempted only once; after a failure, every call
        /// returns the bundle asset.
        /// </summary>
        static bool attempted;
        internal static Texture Get(AssetBundle bundle)
        {
            if (portrait) return portrait;
            if (!attempted)
            {
                attempted = true;
                Texture2D loaded = null;
                try
                {
                    using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Invoker.Portraits.classic.png"))
                    {
                        // Throwing here routes a missing resource into the same catch and fallback
                        // as a bad image.
                        if (stream == null) throw new System.IO.FileNotFoundException("Missing Classic survivor portrait");
                        using (System.IO.MemoryStream copy = new System.IO.MemoryStream())
                        {
                            stream.CopyTo(copy);
                            // The 2×2 size is a placeholder; LoadImage replaces it with the
                            // decoded dimensions.
                            loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "texInvokerClassicPortrait", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                            // The true argument marks the texture non-readable after upload.
                            // Anything that fails to decode or is not exactly 256×256 is rejected.
                            if (!ImageConversion.LoadImage(loaded, copy.ToArray(), true) || loaded.width != 256 || loaded.height != 256) throw new System.IO.InvalidDataException("Invalid Classic survivor portrait");
                            portrait = loaded;
                            return portrait;
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    // Destroys a partly built texture so a rejected image leaves no orphan object.
                    if (loaded) Object.Destroy(loaded);
                    Log.Warning("Using bundled survivor portrait: " + exception.Message);
                }
            }
            // The bundle is only used on this fallback path.
            return bundle.LoadAsset<Texture>("texHenryIcon");
        }
    }
}
