/*
 * Builds, once per process, the textures, materials and billboard mesh that a fire effect needs,
 * then assembles the projectile ghost and impact prefabs from them. Prepare loads the fire atlas
 * and softens each of its 8x8 cells toward the rim. It generates the soft-dot, ring, scorch, plume
 * and smoke textures procedurally and wraps them in Cloud Remap materials through Mat. Ghost and
 * Impact both call Prepare first, so the static materials and Quad exist before any renderer or
 * particle system refers to them. Ghost combines System, Sheet and Fade into three trails that
 * emit by distance travelled; Impact attaches components and registers the prefab as an effect.
 */
using System;
using System.IO;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using R2API;

namespace EvriNia
{
    /// <summary>
    /// Fire effect factory built on the StormFire 8x8 atlas: textures, additive/alpha/soft/overlay
    /// materials, a billboard quad, particle helpers, the fireball ghost and the impact effect.
    /// All materials are built once in Prepare().
    /// </summary>
    public static class SasukeFire01
    {
        /// <summary>
        /// These materials are shared by every ghost and impact, and they stay null until Prepare
        /// has run.
        /// </summary>
        public static Material StreakAlpha, StreakAdd, GlowOverlay;
        public static Material FireAlpha, FireAdd, Smoke, Glow, GlowAlpha, RingMat, ScorchMat;
        public static Mesh Quad;

        /// <summary>
        /// Set at the very start of Prepare, before any loading, so every later call returns at
        /// once.
        /// </summary>
        static bool ready;
        static Texture2D atlas, soft, ring, scorch;
        /// <summary>
        /// These are soft-particle copies of FireAlpha and Smoke, or those same materials when no
        /// contact shader is available; the Prepare log compares them to report which case
        /// happened.
        /// </summary>
        public static Material SoftFire, SoftSmoke;

        /// <summary>
        /// LoadImage replaces the 2x2 starting size with the image's own dimensions. A missing file
        /// throws from File.ReadAllBytes.
        /// </summary>
        public static Texture2D Load(string folder, string file)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(SasukeVisual.Assets, folder, file)));
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        /// <summary>
        /// Calls f once per pixel, with the pixel centre mapped to -1..1 on both axes, so radius 1
        /// touches each edge midpoint. For size 64, x=0 gives 0.5/64*2-1 ≈ -0.984 and x=63 gives ≈
        /// 0.984.
        /// </summary>
        public static Texture2D Procedural(int size, Func<float, float, Color> f)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // The row-major y*size+x order matches the bottom-up row order that SetPixels expects.
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                    px[y * size + x] = f((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
            }
            t.SetPixels(px);
            t.wrapMode = TextureWrapMode.Clamp;
            // Builds mipmaps and makes the pixels unreadable afterwards, so these textures cannot
            // be read back or edited later.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Turns Cloud Remap into a plain textured particle material. Additive blends SrcAlpha with
        /// One, and the alpha variant uses OneMinusSrcAlpha. Depth writes are off, remapping is
        /// disabled with white cloud textures, and tint goes into both colour properties.
        /// </summary>
        public static Material Mat(Texture t, bool additive, Color tint, float boost = 1f)
        {
            var m = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
            m.mainTexture = t;
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            m.SetInt("_Cull", 0); // draw both faces
            m.SetFloat("_AlphaBoost", 1f);
            m.SetFloat("_AlphaBias", 0f);
            m.SetFloat("_Boost", boost);
            m.SetFloat("_InvFade", 0f);
            m.EnableKeyword("DISABLEREMAP");
            m.DisableKeyword("USE_CLOUDS");
            m.DisableKeyword("CALCTEXTUREALPHA");
            m.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            m.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            m.SetColor("_TintColor", tint);
            m.SetColor("_Color", tint);
            // Additive materials sort one slot after the alpha ones, so glow draws over blended
            // fire.
            m.renderQueue = additive ? 3002 : 3001;
            // Close fading is switched on only when the shader exposes the property.
            if (m.HasProperty("_FadeCloseDistance"))
            {
                m.EnableKeyword("FADECLOSE");
                m.SetFloat("_FadeCloseZero", 0.6f);
                m.SetFloat("_FadeCloseDistance", 4.5f);
            }
            return m;
        }

        // soft-particle copy on the native contact shader; falls back to the source material
        static Material Soft(Material src)
        {
            var sh = SasukeStormFire.NativeContactShader();
            if (!sh) return src;
            // Only the main texture is copied; the source tint, boost and blend settings are not
            // carried over.
            var m = new Material(sh) { mainTexture = src.mainTexture };
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            m.SetFloat("_InvFade", 0.6f);
            // Together with _InvFade, this keyword fades sprites where they meet scene depth.
            m.EnableKeyword("SOFTPARTICLES_ON");
            m.renderQueue = 3001;
            return m;
        }

        public static void Prepare()
        {
            if (ready) return;
            ready = true;

            // Everything below depends on this atlas, and a failed load throws before any material
            // exists.
            atlas = Load("StormFire", "Fire-Atlas-1efc.png");

            // fade every cell of the 8x8 atlas to transparent toward its rim
            // (smoothstep rolloff over a 0.28 margin) so frames end softly inside their cell
            {
                var px = atlas.GetPixels32();
                // Assumes the atlas width and height divide by 8; otherwise the computed cells
                // drift away from the real frames.
                int W = atlas.width, H = atlas.height, cell = W / 8, cellH = H / 8;
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        float dx = (x % cell + 0.5f) / cell * 2f - 1f, dy = (y % cellH + 0.5f) / cellH * 2f - 1f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Worked example: at the cell centre d≈0, so f clamps to 1 and alpha is
                        // kept. At d=0.86, f=0.14/0.28=0.5, and smoothstep leaves 0.5, halving
                        // alpha. Where d≥1, in the cell corners and at the edge midpoints, alpha
                        // becomes 0.
                        float f = Mathf.Clamp01((1f - d) / 0.28f);
                        f = f * f * (3f - 2f * f);
                        var c = px[y * W + x];
                        c.a = (byte)(c.a * f);
                        px[y * W + x] = c;
                    }
                atlas.SetPixels32(px);
                // Rebuilds the mipmaps from the faded pixels but keeps the texture readable.
                atlas.Apply(true, false);
            }

            soft = Procedural(64, (x, y) =>
            {
                // Alpha is (1-r)^3, so r=0.5 gives 0.125, a tight bright centre.
                float d = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
                return new Color(1f, 1f, 1f, d * d * d);
            });
            ring = Procedural(128, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                // Alpha peaks at radius 0.82 and falls to zero 0.16 away on either side. For
                // r=0.9, t=0.5, so alpha is 0.25, and the ring is cut at r≥1.
                float t = Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) / 0.16f);
                return new Color(1f, 1f, 1f, t * t * (d < 1f ? 1 : 0));
            });
            scorch = Procedural(128, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                float n = Mathf.PerlinNoise(x * 3.1f + 7f, y * 3.1f + 3f) * 0.5f + Mathf.PerlinNoise(x * 7.3f, y * 7.3f) * 0.3f;
                // The radial falloff plus two noise octaves minus 0.55 gives a solid centre and a
                // ragged, noisy rim.
                float a = Mathf.Clamp01((1f - d) * 1.8f + n - 0.55f);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(a));
            });
            // streak texture: a noisy grey plume fading toward its edges
            var plume = Procedural(128, (x, y) =>
            {
                // u runs along x and only feeds the noise, while dist fades alpha across y.
                float u = (x + 1f) * 0.5f, dist = Mathf.Clamp01(1f - Mathf.Abs(y));
                float n = Mathf.PerlinNoise(u * 5f, y * 0.9f + 3f) * 0.7f + Mathf.PerlinNoise(u * 11f + 5f, y * 1.3f) * 0.3f;
                // The cubed smoothstep stays at 1 on the centre line and drops to 0.125 at
                // |y|=0.5.
                float head = Mathf.Pow(Mathf.SmoothStep(0f, 1f, dist), 3f);
                float a = Mathf.Clamp01(head * (0.45f + 0.6f * n) * 0.85f);
                float g = Mathf.Lerp(0.55f, 1f, n);
                return new Color(g, g, g, a);
            });
            // Overrides the Clamp set by Procedural so streak UVs can tile along their length.
            plume.wrapMode = TextureWrapMode.Repeat;
            StreakAlpha = Mat(plume, false, Color.white, 1.15f);
            StreakAdd = Mat(plume, true, Color.white, 1.1f);
            // FireAlpha and FireAdd share the faded atlas; only the blend mode, tint and boost
            // differ.
            FireAlpha = Mat(atlas, false, Color.white, 1.25f);
            FireAdd = Mat(atlas, true, new Color(1f, 0.62f, 0.25f), 1.35f);
            Smoke = Mat(Procedural(128, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                float n = Mathf.PerlinNoise(x * 2.3f + 11f, y * 2.3f + 5f) * 0.6f + Mathf.PerlinNoise(x * 5.1f + 3f, y * 5.1f + 9f) * 0.4f;
                // A noisy disc whose rim is perturbed by ±0.3; the smoothstep on the next line
                // then sharpens its edge.
                float a = Mathf.Clamp01((1f - d) * 1.7f - 0.15f + (n - 0.5f) * 0.6f);
                a = a * a * (3f - 2f * a);
                float g = Mathf.Lerp(0.72f, 1f, n);
                return new Color(g, g, g, a);
            }), false, Color.white, 1f);
            Glow = Mat(soft, true, Color.white, 1.6f);
            GlowAlpha = Mat(soft, false, Color.white, 1f);
            RingMat = Mat(ring, false, Color.white, 1.4f);
            ScorchMat = Mat(scorch, false, Color.white, 1f);
            ScorchMat.renderQueue = 2999; // drawn before the other transparent effects
            GlowOverlay = Mat(soft, true, Color.white, 1.6f);
            GlowOverlay.SetInt("_ZTest", (int)CompareFunction.Always); // drawn over everything
            // Queue 3003 puts it after the additive materials at 3002.
            GlowOverlay.renderQueue = 3003;

            Quad = new Mesh { name = "Sasuke fire billboard" };
            // A unit quad in the XY plane, centred on the origin, with UVs running 0..1 across it.
            Quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(.5f, .5f), new Vector3(-.5f, .5f) };
            Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            Quad.RecalculateNormals();
            Quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            // Must come after Mat has built FireAlpha and Smoke, because Soft copies their main
            // textures.
            SoftFire = Soft(FireAlpha); SoftSmoke = Soft(Smoke);

            Log.Info("FIRE01_PREPARE soft=" + (SoftFire != FireAlpha) + " fadeClose=" + FireAlpha.HasProperty("_FadeCloseDistance"));
        }

        /// <summary>Cell UV rect (Cloud Remap _MainTex_ST packing): offsets from the bottom.</summary>
        public static Vector4 Frame(int col, int row)
        {
            // Example: col 2, row 0 gives (0.125, 0.125, 0.25, 0.875), the top-left-based third
            // cell of the top row.
            return new Vector4(0.125f, 0.125f, col * 0.125f, 1f - (row + 1) * 0.125f);
        }

        public static MeshRenderer Billboard(Transform parent, string name, Material m)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            // Uses the shared Quad, so Prepare has to have run first or the mesh is null.
            go.AddComponent<MeshFilter>().sharedMesh = Quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        // stopped, non-looping emitter with no rate-over-time emission; callers configure the rest
        public static ParticleSystem System(Transform parent, string name, Material mat, int max, bool world = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<ParticleSystem>();
            // Clears anything the fresh component may have started, because Unity rejects changes
            // such as duration while a system is playing.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 1f;
            main.maxParticles = max;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Keeps simulating off-screen so trails stay continuous when the camera looks away.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.startSpeed = 0f;
            var em = p.emission; em.rateOverTime = 0f;
            var shape = p.shape; shape.enabled = false;
            var r = p.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            // Caps each particle at 80% of the viewport size.
            r.maxParticleSize = 0.8f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return p;
        }

        /// <summary>
        /// Alpha is 0 at birth, ain at 6% of the lifetime, amid at midAt and 0 at death, so midAt
        /// should lie between 0.06 and 1. The flame trail, for example, reaches 0.95 at 6% and 0.75
        /// at 45%.
        /// </summary>
        public static void Fade(ParticleSystem p, Color a, Color b, Color c, float ain, float amid, float midAt)
        {
            var col = p.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, midAt), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(ain, 0.06f), new GradientAlphaKey(amid, midAt), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        public static void Sheet(ParticleSystem p, float from, float to, bool animate)
        {
            var ts = p.textureSheetAnimation;
            ts.enabled = true;
            ts.numTilesX = 8;
            ts.numTilesY = 8;
            ts.animation = ParticleSystemAnimationType.SingleRow;
            ts.rowMode = ParticleSystemAnimationRowMode.Random;
            // Values are divided by 8 because SingleRow plays the 8 frames of one row, and the row
            // is chosen at random per particle. With animate false, each particle keeps a random
            // fixed frame between columns from and to.
            ts.frameOverTime = animate
                ? new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, from / 8f, 1f, to / 8f))
                : new ParticleSystem.MinMaxCurve(from / 8f, to / 8f);
            ts.cycleCount = 1;
        }

        /// <summary>Projectile ghost: a lit fireball leaving atlas flame cells, an additive
        /// hot core and a rising smoke wake, all emitted by distance travelled.</summary>
        public static GameObject Ghost(string name, float diameter, bool cml)
        {
            // Prepare must run before FireAlpha, FireAdd and Smoke are handed to System.
            Prepare();
            var go = new GameObject(name);
            go.AddComponent<ProjectileGhostController>();
            var head = go.AddComponent<SasukeFireballHead>();
            head.diameter = diameter;
            head.cml = cml;

            var light = go.AddComponent<Light>();
            light.color = cml ? new Color(1f, 0.25f, 0.05f) : new Color(1f, 0.42f, 0.1f);
            // Light range scales with size: a diameter of 2 lights 7 units.
            light.range = diameter * 3.5f;
            light.intensity = 3f;

            var core = new Color(1f, 0.55f, 0.18f);
            var darkAsh = new Color(0.45f, 0.12f, 0.04f);

            // 1. flame trail
            var blob = System(go.transform, "Fire trail", FireAlpha, 260);
            var main = blob.main;
            // Loop must be turned back on, because System leaves emitters non-looping and distance
            // emission only runs while the system plays.
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.42f);
            main.startSize = new ParticleSystem.MinMaxCurve(diameter * 0.75f, diameter * 1f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = cml ? new Color(1f, 0.62f, 0.5f) : Color.white;
            var em = blob.emission;
            // Particles per unit travelled. Diameter 2 gives 4.2/0.9 ≈ 4.7. Diameter 1 hits the
            // 0.6 floor and gives 7, which caps density for small fireballs.
            em.rateOverDistance = 4.2f / Mathf.Max(0.6f, diameter * 0.45f);
            Sheet(blob, 1, 2, false);
            Fade(blob, new Color(1f, 0.95f, 0.75f), core, darkAsh, 0.95f, 0.75f, 0.45f);
            var blobSz = blob.sizeOverLifetime;
            blobSz.enabled = true;
            blobSz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.55f)); // shrink over lifetime
            var blobVel = blob.velocityOverLifetime;
            blobVel.enabled = true;
            blobVel.space = ParticleSystemSimulationSpace.World;
            // A world-space upward drift, independent of the fireball's heading.
            blobVel.y = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);

            // 2. additive hot core
            var hot = System(go.transform, "Hot trail core", FireAdd, 140);
            // main and em are module views of one system; reassigning them here points the writes
            // at the hot core, not the flame trail.
            main = hot.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.16f);
            main.startSize = new ParticleSystem.MinMaxCurve(diameter * 0.45f, diameter * 0.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = cml ? new Color(1f, 0.45f, 0.3f) : new Color(1f, 0.8f, 0.5f);
            em = hot.emission;
            em.rateOverDistance = 6f / Mathf.Max(0.6f, diameter * 0.45f);
            Sheet(hot, 1, 2, false);
            Fade(hot, Color.white, new Color(1f, 0.7f, 0.35f), new Color(1f, 0.4f, 0.1f), 0.8f, 0.5f, 0.5f);

            // 3. smoke wake: soft dark puffs rising behind the fireball
            var smoke = System(go.transform, "Smoke wake", Smoke, 200);
            main = smoke.main;
            main.loop = true;
            // Smoke lives several times longer than the flames, so the wake lingers behind the
            // head.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(diameter * 0.7f, diameter * 1f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = cml ? new Color(0.1f, 0.08f, 0.09f) : new Color(0.2f, 0.17f, 0.15f);
            em = smoke.emission;
            em.rateOverDistance = 1.3f / Mathf.Max(0.6f, diameter * 0.45f);
            var sCol = smoke.colorOverLifetime;
            sCol.enabled = true;
            var sg = new Gradient();
            sg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0f, 0.12f), new GradientAlphaKey(0.55f, 0.3f), new GradientAlphaKey(0f, 1f) });
            sCol.color = sg;
            // smoke grows over its lifetime
            var sSize = smoke.sizeOverLifetime;
            sSize.enabled = true;
            sSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.9f));
            var sVel = smoke.velocityOverLifetime;
            sVel.enabled = true;
            sVel.space = ParticleSystemSimulationSpace.World;
            sVel.y = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);

            // The clone is the prefab that callers keep. Destroy removes the scene-built template
            // only at the end of the frame.
            var prefab = PrefabAPI.InstantiateClone(go, name, false);
            Object.Destroy(go);
            return prefab;
        }

        public static GameObject Impact(string name, bool cml)
        {
            Prepare();
            var go = new GameObject(name);
            // With applyScale off, EffectData scale does not resize the effect.
            go.AddComponent<EffectComponent>().applyScale = false;
            // DoNotPool keeps each spawn a fresh instance, not a reused one.
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            var blast = go.AddComponent<SasukeFireBlast>();
            blast.cml = cml;

            // The clone gets a "Prefab" suffix, and the template is destroyed at once rather than
            // at the end of the frame.
            var prefab = PrefabAPI.InstantiateClone(go, name + "Prefab", false);
            Object.DestroyImmediate(go);
            // Registering the effect def is what lets the effect system spawn this prefab by
            // reference.
            Modules.Content.CreateAndAddEffectDef(prefab);
            return prefab;
        }
    }
}
