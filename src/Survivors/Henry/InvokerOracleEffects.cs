/*
 * Restyles effect prefabs into a dark palette with pink edges, and draws procedural ink-ribbon
 * meshes around them. Init must run first: it builds the shared soft, ink and accent materials
 * from the asset bundle, and InvokerOracleInk waits for them before creating its mesh. Recolor
 * walks a prefab's particle systems, renderers and lights. It whitens particle colors so the
 * materials carry the tint, and swaps materials for cached copies; where a copy has a remap
 * texture, that texture is replaced by a generated ramp. The three dictionaries key these copies
 * by their originals, so each source is converted once and shared by every prefab that uses it.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerOracleEffects
    {
        internal static Material SoftMaterial { get; private set; }
        internal static Material InkMaterial { get; private set; }
        internal static Material AccentMaterial { get; private set; }
        /// <summary>
        /// Both shaders are required, and a missing one throws rather than leaving the materials
        /// null. The ink material is a copy of the soft material, so it inherits the edge color set
        /// first and then overrides the noise strength and edge color. Channels above 1 are kept as
        /// given, because Unity's Color does not clamp them.
        /// </summary>
        internal static void Init(AssetBundle bundle)
        {
            var shader = bundle.LoadAsset<Shader>("InvokerOracleSoft");
            if (shader) { SoftMaterial = new Material(shader) { name = "matOracleSoftMagic" }; }
            else
            {
                throw new InvalidOperationException("Ashen Oracle soft-magic shader is missing.");
            }
            SoftMaterial.SetColor("_EdgeColor", new Color(3f, .07f, 1.2f, 1f));
            InkMaterial = new Material(SoftMaterial) { name = "matOracleInkWisps" };
            InkMaterial.SetFloat("_NoiseStrength", 1f);
            InkMaterial.SetColor("_EdgeColor", new Color(1.8f, .04f, .72f, 1f));
            var accent = bundle.LoadAsset<Shader>("InvokerHoverRing");
            if (!accent)
            {
                throw new InvalidOperationException("Ashen Oracle accent shader is missing.");
            }
            // Render queue 3001 sits just after Unity's default Transparent queue of 3000, so the
            // accent draws after ordinary transparent geometry.
            AccentMaterial = new Material(accent) { name = "matOraclePinkAccent", renderQueue = 3001 };
            AccentMaterial.SetColor("_TintColor", new Color(1.4f, .07f, .65f, .7f));
        }
        /// <summary>
        /// Converted copies keyed by the original material. Convert fills this cache and nothing
        /// clears it, so Recolor calls on later instances reuse the same copies.
        /// </summary>
        private static readonly Dictionary<Material, Material> Materials = new Dictionary<Material, Material>();
        /// <summary>
        /// Generated ramps keyed by the source remap texture. An entry is added only when Ramp
        /// finishes without an exception.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> Ramps = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Pink spark copies keyed by the original material, built inside Recolor.
        /// </summary>
        private static readonly Dictionary<Material, Material> Sparks = new Dictionary<Material, Material>();
        /// <summary>
        /// Returns without changes for a null root, or when the graphics device type is Null as in
        /// a run without graphics, because the method creates materials and textures. Inactive
        /// children are included. The muzzle flag leaves objects whose names start with "Matrix"
        /// untouched, and hides the renderer named "Flash".
        /// </summary>
        internal static void Recolor(GameObject root, bool muzzle = false)
        {
            if (!root || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { return; }
            // Runs before the passes below, so whatever those passes set is applied last.
            EldritchFireVisuals.Recolor(root);
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (muzzle && IsMuzzleAccent(system.name)) { continue; }
                var main = system.main;
                // Particle colors become white with their alpha kept, so the material supplies the
                // hue. For example, a start color of (1, .5, .2, .8) becomes (1, 1, 1, .8).
                main.startColor = Neutral(main.startColor);
                var lifetime = system.colorOverLifetime;
                // Only enabled modules are rewritten; disabled ones keep their colors.
                if (lifetime.enabled) { lifetime.color = Neutral(lifetime.color); }
                var speed = system.colorBySpeed;
                if (speed.enabled) { speed.color = Neutral(speed.color); }
                var trail = system.trails;
                if (trail.enabled)
                {
                    trail.colorOverLifetime = Neutral(trail.colorOverLifetime);
                    trail.colorOverTrail = Neutral(trail.colorOverTrail);
                }
            }
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // This check must come before IsMuzzleAccent. That method also matches "Flash" and
                // would skip the renderer, leaving it visible.
                if (muzzle && renderer.name == "Flash") { renderer.enabled = false; continue; }
                if (muzzle && IsMuzzleAccent(renderer.name)) { continue; }
                // Renderers whose name contains "Sparks", in any case, get pink copies instead of
                // Convert and skip the gradient handling below.
                if (renderer.name.IndexOf("Sparks", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var sparkMaterials = renderer.sharedMaterials;
                    for (var i = 0; i < sparkMaterials.Length; i++)
                    {
                        if (!sparkMaterials[i]) { continue; }
                        if (!Sparks.TryGetValue(sparkMaterials[i], out var spark))
                        {
                            spark = new Material(sparkMaterials[i]) { name = sparkMaterials[i].name + "OracleSpark" };
                            if (spark.HasProperty("_TintColor"))
                            {
                                // Pink (1, .035, .4) times 1.6 gives (1.6, .056, .64). The
                                // multiplication also scales alpha, which is why the original tint
                                // alpha is put back on the next line.
                                var color = InvokerOracleSkin.Pink * 1.6f;
                                color.a = sparkMaterials[i].GetColor("_TintColor").a;
                                spark.SetColor("_TintColor", color);
                            }
                            if (spark.HasProperty("_Boost")) { spark.SetFloat("_Boost", 1f); }
                            Sparks.Add(sparkMaterials[i], spark);
                        }
                        sparkMaterials[i] = spark;
                    }
                    // The edited array must be assigned back, because changing its elements alone
                    // does not change the renderer.
                    renderer.sharedMaterials = sparkMaterials;
                    continue;
                }
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    // Null slots stay null; every other slot gets the cached converted copy.
                    if (materials[i]) { materials[i] = Convert(materials[i]); }
                }
                renderer.sharedMaterials = materials;
                // Trail and line gradients are whitened like particle colors, and their alpha keys
                // are kept.
                if (renderer is TrailRenderer trailRenderer)
                {
                    trailRenderer.colorGradient = Neutral(trailRenderer.colorGradient);
                }
                if (renderer is LineRenderer line)
                {
                    line.colorGradient = Neutral(line.colorGradient);
                }
            }
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                // Every light, including inactive ones, turns pink and keeps 35% of its intensity,
                // so an intensity of 2 becomes .7. A second Recolor on the same root dims the
                // lights again.
                light.color = InvokerOracleSkin.Pink;
                light.intensity *= .35f;
            }
        }
        /// <summary>
        /// Ordinal, case-sensitive match on names beginning with "Matrix" or equal to "Flash".
        /// </summary>
        private static bool IsMuzzleAccent(string name)
        {
            return name.StartsWith("Matrix", StringComparison.Ordinal) || name == "Flash";
        }
        /// <summary>
        /// Shrinks the start size of systems named exactly "SmokeBillboard" to 60%, and of those
        /// whose names begin with "FlameTrails" to 78%. The multipliers compound, so calling this
        /// twice on one instance shrinks them again.
        /// </summary>
        internal static void ShapeProjectile(GameObject ghost)
        {
            foreach (var system in ghost.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                if (system.name == "SmokeBillboard")
                {
                    main.startSizeMultiplier *= .6f;
                }
                else if (system.name.StartsWith("FlameTrails"))
                {
                    main.startSizeMultiplier *= .78f;
                }
            }
        }
        /// <summary>
        /// Returns the cached copy when this original was converted before. Otherwise it clones the
        /// original, sets blend values where the shader has those properties, recolors the tint
        /// properties and swaps in a ramp.
        /// </summary>
        private static Material Convert(Material original)
        {
            if (Materials.TryGetValue(original, out var material)) { return material; }
            material = new Material(original) { name = original.name + "Oracle" };
            // Materials on this cloud remap shader get the dark tint even when they have a remap
            // texture.
            var cloud = original.shader.name == "Hopoo Games/FX/Opaque Cloud Remap";
            if (material.HasProperty("_SrcBlend")) { material.SetFloat("_SrcBlend", 5f); }
            if (material.HasProperty("_DstBlend")) { material.SetFloat("_DstBlend", 10f); }
            if (material.HasProperty("_InternalSimpleBlendMode")) { material.SetFloat("_InternalSimpleBlendMode", 1f); }
            // True only when the shader has _RemapTex and the original actually holds a texture in
            // it.
            var remap = material.HasProperty("_RemapTex") && original.GetTexture("_RemapTex");
            foreach (var property in new[] { "_TintColor", "_Color", "_EmColor", "_EmissionColor", "_FlashColor" })
            {
                if (!material.HasProperty(property)) { continue; }
                var alpha = original.GetColor(property).a;
                // Cloud materials and materials without a ramp get the dark tint (.025, .03,
                // .043). Materials with a ramp get white, so the generated ramp alone decides the
                // color. Alpha is kept from the original property.
                var color = cloud || !remap
                    ? new Color(.025f, .03f, .043f, alpha)
                    : new Color(1f, 1f, 1f, alpha);
                material.SetColor(property, color);
            }
            if (remap)
            {
                // Every material that used the same source texture shares one generated ramp.
                material.SetTexture("_RemapTex", Ramp(original.GetTexture("_RemapTex")));
            }
            if (material.HasProperty("_Boost")) { material.SetFloat("_Boost", 1f); }
            // Because of the lookup at the top, each original is added only once.
            Materials.Add(original, material);
            return material;
        }
        /// <summary>
        /// Builds a float texture the size of the source. Its alpha is copied from the source, and
        /// its color is replaced by a gradient across the width. The source is blitted into a
        /// temporary linear float RenderTexture and read back with ReadPixels, which also works
        /// when the source texture is not CPU-readable.
        /// </summary>
        private static Texture2D Ramp(Texture source)
        {
            if (Ramps.TryGetValue(source, out var ramp)) { return ramp; }
            // The active render target and the sRGB write flag are global state. They are saved
            // here and restored in finally.
            var previous = RenderTexture.active;
            var sRGB = GL.sRGBWrite;
            var target = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            ramp = new Texture2D(source.width, source.height, TextureFormat.RGBAFloat, false, true)
            {
                name = source.name + "Oracle",
                filterMode = source.filterMode,
                wrapModeU = source.wrapModeU,
                wrapModeV = source.wrapModeV
            };
            try
            {
                // sRGB write is turned off so the blit stores linear values into the linear
                // target.
                GL.sRGBWrite = false;
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                // ReadPixels reads from RenderTexture.active, so the target has to be made active
                // first.
                ramp.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                var pixels = ramp.GetPixels();
                for (var y = 0; y < source.height; y++)
                {
                    for (var x = 0; x < source.width; x++)
                    {
                        var index = y * source.width + x;
                        // Position runs from 0 to 1 across the width. Max(1, ...) avoids dividing
                        // by zero for a one-pixel-wide texture, which then has position 0
                        // everywhere.
                        var position = x / (float)Mathf.Max(1, source.width - 1);
                        // A bell-shaped bump peaking at position .68. Core is 1 at .68, exp(-1) ≈
                        // .37 at .74, and exp(-4) ≈ .018 at .80.
                        var core = Mathf.Exp(-Mathf.Pow((position - .68f) / .06f, 2f));
                        // The dark base rises from .018 at the left edge to .053 at the right,
                        // with green 5% and blue 20% above red.
                        var void_ = .018f + .035f * position;
                        var color = Color.Lerp(new Color(void_, void_ * 1.05f, void_ * 1.2f),
                            new Color(1.8f, .035f, .65f), core);
                        // Only alpha comes from the source; the source ramp's colors are
                        // discarded.
                        color.a = pixels[index].a;
                        pixels[index] = color;
                    }
                }
                ramp.SetPixels(pixels);
                // Applies without mipmaps and releases the CPU copy, so the texture cannot be read
                // or edited afterwards.
                ramp.Apply(false, true);
                Ramps.Add(source, ramp);
                return ramp;
            }
            catch
            {
                // On failure the half-built texture is destroyed and nothing is cached, so a later
                // call tries again.
                UnityEngine.Object.Destroy(ramp);
                throw;
            }
            finally
            {
                // Runs on both success and failure, restoring the saved state and returning the
                // temporary target.
                RenderTexture.active = previous;
                GL.sRGBWrite = sRGB;
                RenderTexture.ReleaseTemporary(target);
            }
        }
        /// <summary>
        /// Makes a color white while keeping its alpha.
        /// </summary>
        private static Color Neutral(Color c) { return new Color(1f, 1f, 1f, c.a); }
        /// <summary>
        /// Builds a new gradient instead of editing g. It has white color keys at the same times,
        /// plus the same alpha keys and mode.
        /// </summary>
        private static Gradient Neutral(Gradient g)
        {
            var keys = g.colorKeys;
            for (var i = 0; i < keys.Length; i++) { keys[i].color = Neutral(keys[i].color); }
            var result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
        }
        /// <summary>
        /// Rebuilds the particle gradient according to its mode. The default branch handles the
        /// remaining modes, such as Gradient and RandomColor. It reassigns the mode, because the
        /// gradient constructor would set it to Gradient.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Neutral(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Neutral(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Neutral(g.colorMin), Neutral(g.colorMax));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Neutral(g.gradientMin), Neutral(g.gradientMax));
                default: return new ParticleSystem.MinMaxGradient(Neutral(g.gradient)) { mode = g.mode };
            }
        }
    }
    /// <summary>
    /// Rebuilds a procedural ribbon mesh every frame from its age. The mesh takes one of three
    /// shapes: a trailing projectile wake, a rising ritual column with a ground ring, or a flat
    /// hover ring. The size field scales both geometry and widths. Visibility scales alpha and
    /// hides the renderer at .001 or below.
    /// </summary>
    public sealed class InvokerOracleInk : MonoBehaviour
    {
        public enum Shape { Projectile, Ritual, Hover }
        public Shape shape;
        public float size = 1f;
        public float visibility = 1f;
        /// <summary>
        /// Created lazily in Evaluate; a null mesh also means the MeshFilter and MeshRenderer have
        /// not been added yet.
        /// </summary>
        private Mesh mesh;
        private MeshRenderer renderer;
        private float age;
        /// <summary>
        /// Buffers reused across frames. A ritual frame fills 1587 vertices and 7200 triangle
        /// indices, so the index list grows past its initial capacity of 7000.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(1600);
        private readonly List<Color> colors = new List<Color>(1600);
        private readonly List<int> triangles = new List<int>(7000);
        /// <summary>
        /// Adds a child on the root's layer. Because the new object's local transform is identity
        /// and SetParent keeps it, the child sits at the root's origin. Returns the component so
        /// the caller can adjust it further.
        /// </summary>
        public static InvokerOracleInk Attach(GameObject root, Shape form, float scale = 1f)
        {
            var host = new GameObject("AshenInkWisps") { layer = root.layer };
            host.transform.SetParent(root.transform, false);
            var result = host.AddComponent<InvokerOracleInk>();
            result.shape = form;
            result.size = scale;
            return result;
        }
        /// <summary>
        /// Re-enabling replays the animation from time zero, including the ritual envelope.
        /// </summary>
        private void OnEnable() { age = 0f; }
        private void Update() { age += Time.deltaTime; Evaluate(age); }
        /// <summary>
        /// Public so the mesh can be posed at an explicit time; Update calls it with the
        /// accumulated age. Until Init has made the materials, it returns without building anything
        /// and tries again on the next call.
        /// </summary>
        public void Evaluate(float time)
        {
            if (!mesh)
            {
                if (!InvokerOracleEffects.SoftMaterial) { return; }
                mesh = new Mesh { name = "AshenInkWisps" };
                mesh.MarkDynamic();
                gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = InvokerOracleEffects.InkMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            vertices.Clear(); colors.Clear(); triangles.Clear();
            // The ritual fades in and out over 1.05 s as half a sine wave. It is about .71 at
            // .2625 s and 1 at .525 s. From 1.05 s on it is 0, which hides the renderer.
            var envelope = shape == Shape.Ritual ? Mathf.Sin(Mathf.Clamp01(time / 1.05f) * Mathf.PI) : 1f;
            // While the renderer is hidden the lists stay empty, so the mesh below is cleared to
            // nothing instead of keeping the last frame.
            renderer.enabled = visibility > .001f && envelope > .001f;
            if (renderer.enabled)
            {
                // Each ribbon is drawn twice, in planes built against up and against right.
                var ribbons = shape == Shape.Hover ? 3 : 6;
                for (var i = 0; i < ribbons; i++)
                {
                    for (var layer = 0; layer < 2; layer++) { Ribbon(i, layer, time, envelope); }
                }
                if (shape == Shape.Ritual) { Pulse(time, envelope); }
            }
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // Bounds are recomputed because the vertices move every frame.
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// Gives the position of ribbon i at u, which runs from 0 at the start to 1 at the end,
        /// scaled by size. Consecutive indices are turned by a fixed angle step, and i % 3 picks
        /// one of three length or radius variants.
        /// </summary>
        private Vector3 Point(int i, float u, float time)
        {
            var angle = i * 2.39996323f;
            var phase = time * 2.8f;
            if (shape == Shape.Hover)
            {
                var theta = angle + u * 1.25f + time * .24f;
                return new Vector3(Mathf.Cos(theta) * (1f + u * .2f), Mathf.Sin(u * Mathf.PI) * .16f,
                    Mathf.Sin(theta) * (1f + u * .2f)) * size;
            }
            if (shape == Shape.Ritual)
            {
                var reveal = Mathf.Clamp01(time / 1.05f);
                var theta = angle + u * 1.7f + phase * .3f;
                var radius = (.22f + .6f * (i % 3) / 2f) * (1f - u * .6f)
                    + .22f * Mathf.Sin(u * 7f + phase + i) * u;
                return new Vector3(Mathf.Cos(theta) * radius,
                    (u * (1.2f + reveal * 1.4f)) * (1f + .18f * (i % 3)) - 1.02f,
                    Mathf.Sin(theta) * radius) * size;
            }
            // Strands start near z = .28 and trail back to between -2.52 and -3.12. They spiral
            // outward and lift by u², with a wobble that grows toward the tail.
            var arm = 0.12f + u * (.32f + .09f * (i % 3));
            return new Vector3(
                Mathf.Cos(angle + u * 6f - phase * .5f) * arm + Mathf.Sin(u * 15f + phase + i) * u * .22f,
                Mathf.Sin(angle + u * 5f + phase * .4f) * arm + u * u * .7f,
                .28f - u * (2.8f + .3f * (i % 3))) * size;
        }
        /// <summary>
        /// Appends one strip of 24 stations, each 5 vertices across, to the shared lists and
        /// triangulates it. Indices are offset by start, so strips never share vertices.
        /// </summary>
        private void Ribbon(int i, int plane, float time, float envelope)
        {
            var start = vertices.Count;
            const int stations = 24;
            for (var s = 0; s < stations; s++)
            {
                var u = s / (float)(stations - 1);
                var point = Point(i, u, time);
                // The tangent comes from a central difference, clamped at the ends so u never
                // leaves 0..1.
                var tangent = (Point(i, Mathf.Min(1f, u + .02f), time)
                    - Point(i, Mathf.Max(0f, u - .02f), time)).normalized;
                var normal = Vector3.Cross(tangent, plane == 0 ? Vector3.up : Vector3.right).normalized;
                // When the tangent is parallel to the reference axis, the cross product is zero
                // and normalizes to zero, so forward is used instead.
                if (normal.sqrMagnitude < .1f) { normal = Vector3.forward; }
                var width = (shape == Shape.Hover ? .028f : shape == Shape.Ritual ? .26f : .32f) * size;
                // Width is 0 at both ends and largest mid-strip, with a ripple of ±15% that moves
                // along the strip over time.
                width *= Mathf.Pow(Mathf.Max(0f, Mathf.Sin(u * Mathf.PI)), .65f)
                    * (.85f + .15f * Mathf.Sin(u * 31f + i * 4f - time * 3f));
                // Projectile strands narrow toward the tail, down to 35% at u = 1.
                if (shape == Shape.Projectile) { width *= 1f - u * .65f; }
                for (var view = 0; view < 5; view++)
                {
                    // The five vertices across sit at -1, -.5, 0, .5 and 1 times the width. Their
                    // edge alphas of 0, .64, 1, .64 and 0 fade the strip toward its sides.
                    var offset = (view - 2) * .5f;
                    var edge = view == 0 || view == 4 ? 0f : view == 2 ? 1f : .64f;
                    var ripple = Mathf.Sin(u * 53f + time * 4f + i * 2.0f) * .12f;
                    vertices.Add(point + normal * (offset * width * (1f + ripple * offset)));
                    // Brightness ramps in over the first 1/15 of the length and out over the last
                    // 1/10. Hover strands are dimmer, at .22 against .87.
                    var brightness = envelope * visibility
                        * (shape == Shape.Hover ? .22f : .87f) * Mathf.Clamp01(u * 15f) * Mathf.Clamp01((1f - u) * 10f);
                    colors.Add(new Color(1f, 1f, 1f, edge * brightness));
                }
            }
            for (var s = 0; s < stations - 1; s++)
            {
                for (var view = 0; view < 4; view++)
                {
                    // The vertex for station s and column view is at start + s*5 + view. b is the
                    // same column one station later, and the two triangles fill the quad between
                    // them.
                    var a = start + s * 5 + view;
                    var b = a + 5;
                    triangles.Add(a); triangles.Add(b); triangles.Add(a + 1);
                    triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1);
                }
            }
        }
        /// <summary>
        /// Adds the ritual ground ring at y = -1.035 × size, just below where the strands begin. It
        /// expands from .3 to 1.1 × size over the first .6 s, so it is .7 × size at .3 s.
        /// </summary>
        private void Pulse(float time, float envelope)
        {
            var start = vertices.Count;
            var radius = Mathf.Lerp(.3f, 1.1f, Mathf.Clamp01(time / .6f)) * size;
            // Rows 0 and 48 sit at the same angle, so the ring closes without wrapping indices.
            for (var row = 0; row <= 48; row++)
            {
                for (var ring = 0; ring < 3; ring++)
                {
                    var angle = row * Mathf.PI * 2f / 48f;
                    var scale = radius * (.6f + ring * .25f);
                    vertices.Add(new Vector3(Mathf.Cos(angle) * scale, -1.035f * size, Mathf.Sin(angle) * scale));
                    // Only the middle ring, at .85 of the radius, is visible, with alpha .36
                    // scaled by envelope and visibility. The rings at .6 and 1.1 have alpha 0, so
                    // the band fades both ways.
                    colors.Add(new Color(1, 1, 1, ring == 1 ? .36f * envelope * visibility : 0f));
                }
            }
            for (var row = 0; row < 48; row++)
            {
                for (var ring = 0; ring < 2; ring++)
                {
                    // The vertex for row and ring is at start + row*3 + ring; b is the same ring
                    // one row later.
                    var a = start + row * 3 + ring;
                    var b = a + 3;
                    triangles.Add(a); triangles.Add(b); triangles.Add(a + 1);
                    triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1);
                }
            }
        }
        /// <summary>
        /// The next Evaluate turns the renderer back on from visibility and the envelope.
        /// </summary>
        private void OnDisable() { if (renderer) { renderer.enabled = false; } }
        /// <summary>
        /// This component creates the mesh, so it destroys it here. DestroyImmediate is used
        /// outside play mode, where Destroy is not allowed.
        /// </summary>
        private void OnDestroy() { if (mesh) { if (Application.isPlaying) { UnityEngine.Object.Destroy(mesh); } else { UnityEngine.Object.DestroyImmediate(mesh); } } }
    }
}
