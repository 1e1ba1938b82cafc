/*
 * Recolours visual-effect prefabs into one of three fixed palettes: Classic, Nightfall and
 * Soulbound. Each public entry point hands a root object to a Palette, which walks every child
 * particle system, renderer and light, including inactive ones. All chromatic colours are moved to
 * the palette's hue, and renderers using the cloud-remap smoke shader are skipped. Materials are
 * cloned and their colour properties and remap ramp textures are shifted through the same
 * per-colour Shift. Clones and ramps are cached per palette, keyed by the source asset, so later
 * prefabs that share an original reuse the first result.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using RoR2;
using System.Runtime.CompilerServices;

namespace EvriNia.Survivors.Henry
{
    // Recolours non-smoke particles, renderer materials, trail/line colours and lights after
    // prefabs are instantiated. Recoloured materials and texture ramps are cached per palette.
    internal static class EldritchFireVisuals
    {
        /// <summary>
        /// Classic sets every chromatic colour to hue 0.920 and scales its saturation by 0.82. The
        /// other two palettes take only the hue of a colour and keep saturation unchanged, with a
        /// multiplier of 1.
        /// </summary>
        static readonly Palette Classic = new Palette(0.920f, 0.82f, "InvokerEldritch");
        // Only the tint's hue is applied, so the originals' dark cores and glow falloff
        // retain their intensity.
        static readonly Palette Nightfall = new Palette(InvokerPalette.NightfallBlue, "InvokerNightfall");
        static readonly Palette Soulbound = new Palette(InvokerPalette.SoulboundGreen, "InvokerSoulbound");

        /// <summary>
        /// Each entry point forwards to a single static Palette instance, so repeated calls for the
        /// same palette share its material and ramp caches.
        /// </summary>
        public static void RecolorSoulbound(GameObject root) => Soulbound.Recolor(root);

        public static void Recolor(GameObject root) => Classic.Recolor(root);

        public static void RecolorNightfall(GameObject root) => Nightfall.Recolor(root);

        sealed class Palette
        {
            readonly float hue;
            readonly float saturationMultiplier;
            readonly string suffix;
            /// <summary>
            /// Both caches are keyed by the source asset, so every renderer that shares one
            /// original material gets the same clone. Nothing in this class ever removes entries.
            /// </summary>
            readonly Dictionary<Material, Material> Materials = new Dictionary<Material, Material>();
            readonly Dictionary<Texture, Texture2D> Ramps = new Dictionary<Texture, Texture2D>();
            /// <summary>
            /// These are the colour slots rewritten on each cloned material; any slot the shader
            /// lacks is skipped by the HasProperty check.
            /// </summary>
            static readonly string[] ColorProperties = { "_Color", "_TintColor", "_EmColor", "_EmissionColor", "_FlashColor" };
            public Palette(float hue, float saturationMultiplier, string suffix)
            {
                this.hue = hue;
                this.saturationMultiplier = saturationMultiplier;
                this.suffix = suffix;
            }

            public Palette(Color tint, string suffix)
            {
                // Only the hue output is kept; the tint's own saturation and value are discarded.
                Color.RGBToHSV(tint, out hue, out _, out _);
                saturationMultiplier = 1f;
                this.suffix = suffix;
            }

            public void Recolor(GameObject root)
        {
            // A destroyed or null root is left untouched, and so is everything when Unity runs
            // with the Null graphics device type. GetRamp's render-texture readback depends on a
            // real device.
            if (!root || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) {
                return;
            }

            // Passing true includes inactive children, so effect parts that are switched on later
            // are recoloured too.
            foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true)) {
                // Smoke keeps its original colours.
                if (IsSmoke(particle.GetComponent<Renderer>())) {
                    continue;
                }

                // Particle modules are struct handles onto the native system, so assigning through
                // these local copies writes straight back to the particle system.
                var main = particle.main;
                main.startColor = Shift(main.startColor);
                var colorOverLifetime = particle.colorOverLifetime;
                // Disabled modules keep their gradients untouched; enabling one later would show
                // the original colours.
                if (colorOverLifetime.enabled) {
                    colorOverLifetime.color = Shift(colorOverLifetime.color);
                }
                var colorBySpeed = particle.colorBySpeed;
                if (colorBySpeed.enabled) {
                    colorBySpeed.color = Shift(colorBySpeed.color);
                }
                var trails = particle.trails;
                if (trails.enabled) {
                    trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                    trails.colorOverTrail = Shift(trails.colorOverTrail);
                }
            }

            // ParticleSystemRenderer is also a Renderer, so the particle systems handled above get
            // their materials swapped here as well, unless they use the smoke shader.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) {
                if (IsSmoke(renderer)) {
                    continue;
                }

                // sharedMaterials returns a copy of the array, so edits only take effect when the
                // whole array is assigned back. Null slots stay null.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) {
                    if (materials[i]) {
                        materials[i] = GetMaterial(materials[i]);
                    }
                }
                renderer.sharedMaterials = materials;

                if (renderer is TrailRenderer trail) {
                    trail.colorGradient = Shift(trail.colorGradient);
                } else if (renderer is LineRenderer line) {
                    line.colorGradient = Shift(line.colorGradient);
                }
            }

            // Lights have no smoke test; every light under the root is shifted.
            foreach (var light in root.GetComponentsInChildren<Light>(true)) {
                light.color = Shift(light.color);
            }
        }

        /// <summary>
        /// Returns true when any material slot uses the cloud-remap shader. A missing renderer,
        /// such as a particle system without one, counts as not smoke, so its colours are still
        /// shifted.
        /// </summary>
        static bool IsSmoke(Renderer renderer)
        {
            if (!renderer) {
                return false;
            }

            foreach (var material in renderer.sharedMaterials) {
                if (material && material.shader && material.shader.name == "Hopoo Games/FX/Opaque Cloud Remap") {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached clone for this palette when one exists. Otherwise it builds a clone
        /// whose colour slots are shifted and whose _RemapTex is replaced by a recoloured ramp.
        /// Colours are read from the original, so the clone is never shifted twice in this step.
        /// </summary>
        Material GetMaterial(Material original)
        {
            if (Materials.TryGetValue(original, out var existing)) {
                return existing;
            }

            // Copy the serialized body first so the remaining properties, keywords,
            // and render queue are inherited exactly.
            var material = new Material(original);
            material.name = original.name + suffix;
            foreach (var property in ColorProperties) {
                if (material.HasProperty(property)) {
                    material.SetColor(property, Shift(original.GetColor(property)));
                }
            }
            // Only remap ramps are recoloured. Other textures, such as _MainTex, keep their
            // original texels and are tinted only through the colour slots above.
            if (material.HasProperty("_RemapTex")) {
                var ramp = original.GetTexture("_RemapTex");
                if (ramp) {
                    material.SetTexture("_RemapTex", GetRamp(ramp));
                }
            }

            Materials.Add(original, material);
            return material;
        }

        /// <summary>
        /// Copies the ramp through the GPU because the source texture may not be CPU-readable. It
        /// blits into a temporary float render texture, reads the pixels into a new float
        /// Texture2D, shifts each pixel and uploads the result. The cache is filled only on
        /// success.
        /// </summary>
        Texture2D GetRamp(Texture original)
        {
            if (Ramps.TryGetValue(original, out var existing)) {
                return existing;
            }

            // The active render target and sRGB-write flag are global GL state, so both are saved
            // here and restored in finally even if the readback throws.
            var previousRenderTexture = RenderTexture.active;
            bool previousSrgb = GL.sRGBWrite;
            // Float, linear formats on both sides keep values above 1 and avoid quantising the
            // ramp to 8 bits before Shift runs.
            var temporary = RenderTexture.GetTemporary(original.width, original.height, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            var ramp = new Texture2D(original.width, original.height, TextureFormat.RGBAFloat, false, true);
            ramp.name = original.name + suffix;
            ramp.filterMode = original.filterMode;
            ramp.wrapModeU = original.wrapModeU;
            ramp.wrapModeV = original.wrapModeV;
            ramp.anisoLevel = original.anisoLevel;
            try {
                // Copy the colors unchanged; Blit would otherwise decode/encode sRGB and lighten the ramp.
                GL.sRGBWrite = false;
                Graphics.Blit(original, temporary);
                RenderTexture.active = temporary;
                ramp.ReadPixels(new Rect(0f, 0f, original.width, original.height), 0, 0);
                var pixels = ramp.GetPixels();
                for (int i = 0; i < pixels.Length; i++) {
                    pixels[i] = Shift(pixels[i]);
                }
                ramp.SetPixels(pixels);
                // Apply(false, true) skips mipmaps and marks the texture non-readable, releasing
                // its CPU-side pixel copy after upload.
                ramp.Apply(false, true);
                Ramps.Add(original, ramp);
                return ramp;
            } catch {
                UnityEngine.Object.Destroy(ramp);
                throw;
            } finally {
                RenderTexture.active = previousRenderTexture;
                GL.sRGBWrite = previousSrgb;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Takes the original's saturation and value, applies the palette hue, then rescales the
        /// result to the original's luminance. For example, pure red (1,0,0) has luminance 0.2126.
        /// If the palette hue gave pure blue (0,0,1), with luminance 0.0722, the result would be
        /// multiplied by about 2.94, to (0,0,2.94). Channels can therefore exceed 1.
        /// </summary>
        Color Shift(Color original)
        {
            Color.RGBToHSV(original, out _, out var saturation, out var value);

            // Leave achromatic highlights untouched. Everything chromatic becomes the same
            // palette hue while retaining the original saturation and brightness ratios.
            if (saturation < 0.001f || value <= 0f) {
                return original;
            }

            var result = Color.HSVToRGB(hue, saturation * saturationMultiplier, value);

            // HSVToRGB normally preserves V, but can lose a few percent on highly saturated or
            // out-of-gamut colors. Restore source perceived luminance rather than blindly
            // normalizing one hot channel into burnout. This leaves the originals' fall-off alone.
            float originalLuminance = Luminance(original);
            float resultLuminance = Luminance(result);
            if (resultLuminance > 0f) {
                // This multiply scales alpha as well, which is why alpha is restored from the
                // original afterwards.
                result *= originalLuminance / resultLuminance;
            }
            result.a = original.a;
            return result;
        }

        /// <summary>
        /// Relative-luminance weights from Rec. 709 / sRGB, applied to the colour values as given.
        /// </summary>
        static float Luminance(Color color) =>
            0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;

        /// <summary>
        /// Builds a new Gradient instead of editing the original, so prefabs that share the source
        /// gradient object are unaffected. Colour keys are shifted, while alpha keys and blend mode
        /// are copied as they are.
        /// </summary>
        Gradient Shift(Gradient original)
        {
            var keys = original.colorKeys;
            for (int i = 0; i < keys.Length; i++) {
                keys[i].color = Shift(keys[i].color);
            }

            var result = new Gradient { mode = original.mode };
            result.SetKeys(keys, original.alphaKeys);
            return result;
        }

        /// <summary>
        /// Rebuilds the gradient in the same mode it had. RandomColor also stores a Gradient, so
        /// its mode is set explicitly after construction. Any other mode, such as a curve-driven
        /// one, is returned unchanged.
        /// </summary>
        ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient original)
        {
            switch (original.mode) {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(original.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(original.colorMin), Shift(original.colorMax));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(Shift(original.gradient)) { mode = original.mode };
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(original.gradientMin), Shift(original.gradientMax));
                default:
                    return original;
            }
        }
        }
    }
}
