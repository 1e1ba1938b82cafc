/*
 * Builds and caches four small outfit swatch sprites procedurally, and tints whole effect
 * hierarchies toward a pink-and-white scheme. Each swatch is generated on first access and stored
 * in a static array, so its texture is made only once unless it is destroyed. Recolor visits every
 * particle system, trail, line renderer, light and renderer under a root, including inactive
 * children, and overwrites their colors. Materials are tinted only through shader properties they
 * actually have, and the fire remap texture is cleared unless the caller opts out.
 */
using System;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerOutfitIcons
    {
        /// <summary>
        /// Cache slots 0–3, one per swatch property below; an empty or destroyed slot makes Get
        /// rebuild that swatch.
        /// </summary>
        static readonly Sprite[] Icons = new Sprite[4];
        internal static Sprite Classic => Get(0);
        internal static Sprite Nightfall => Get(1);
        internal static Sprite Soulbound => Get(2);
        internal static Sprite Oracle => Get(3);
        static Sprite Get(int index)
        {
            // Unity's bool conversion treats a destroyed sprite as false, so a destroyed swatch is
            // rebuilt instead of returned.
            if (Icons[index]) return Icons[index];
            // Entries line up with the palette rows by index; the strings only name the texture
            // and sprite.
            string[] names = { "Classic", "Nightfall", "Soulbound", "AshenOracle" };
            // Each row holds four packed 0xRRGGBB colors, one per triangular region of the swatch,
            // in region order 0–3.
            uint[][] palettes = {
                new[]{7877960u,13422805u,2697013u,14988894u },
                new[]{3159876u,9674415u,1317154u,6867957u },
                new[]{9581880u,13476955u,1909287u,6675577u },
                new[]{15855338u,12961741u,2499886u,15559861u }
            };
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Maps 0..63 onto the odd values -63..63, so the center falls between pixels and
                // no pixel sits on it; the diagonals split the square into four triangles, with
                // ties going to regions 0 and 2. Example: x=10, y=50 gives nx=-43, ny=37;
                // |37|<|43| and nx<0, so region 3. Texture rows count from the bottom, so region 0
                // is the upper triangle, 1 right, 2 lower, 3 left.
                int nx = x * 2 - 63, ny = y * 2 - 63, region = Math.Abs(ny) >= Math.Abs(nx) ? (ny >= 0 ? 0 : 2) : (nx >= 0 ? 1 : 3);
                uint rgb = palettes[index][region];
                // The outer two pixels on every side form a fixed dark border; other pixels unpack
                // the packed color by shifting, and each byte cast keeps only the low eight bits.
                pixels[y * 64 + x] = x < 2 || y < 2 || x >= 62 || y >= 62 ? new Color32(37, 40, 48, 255) : new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            }
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "texInvokerSwatch" + names[index], wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // Apply(false, true) uploads without mipmaps and marks the texture non-readable, which
            // drops its CPU-side copy, so its pixels cannot be read back later.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            // The pivot is centered, and the sprite covers the whole 64x64 texture.
            var sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)); sprite.name = "InvokerSwatch" + names[index];
            Icons[index] = sprite; return sprite;
        }
    }

    public static class InvokerPalette
    {
        public static readonly Color SoulboundGreen = new Color(0.12f, 1.00f, 0.32f, 1f);
        public static readonly Color NightfallBlue = new Color(0.35f, 0.70f, 1.00f, 1f);
        public static readonly Color NeonPink = new Color(1.00f, 0.08f, 0.78f, 1f);
        public static readonly Color NeonPinkSoft = new Color(1.00f, 0.72f, 0.94f, 1f);
        public static readonly Color NeonWhite = new Color(1.00f, 0.92f, 0.98f, 1f);

        /// <summary>
        /// Default overload; it always strips the fire ramp.
        /// </summary>
        public static void Recolor(GameObject root)
        {
            Recolor(root, true);
        }

        /// <summary>
        /// A null or destroyed root is ignored. The final Renderer pass also reaches particle,
        /// trail and line renderers, so their materials are tinted after their vertex colors are
        /// set.
        /// </summary>
        public static void Recolor(GameObject root, bool stripFireRamp)
        {
            if (!root) return;
            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
                RecolorParticle(particle);
            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = NeonPink;
                trail.endColor = NeonWhite;
            }
            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = NeonPink;
                line.endColor = NeonWhite;
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                light.color = Color.Lerp(NeonPink, NeonWhite, 0.35f);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                RecolorRenderer(renderer, stripFireRamp);
        }

        static void RecolorParticle(ParticleSystem particle)
        {
            var main = particle.main;
            // Each particle picks a random start color between the two constants.
            main.startColor = new ParticleSystem.MinMaxGradient(NeonPink, NeonWhite);
            var over = particle.colorOverLifetime;
            // Only modules that are already enabled get the gradient; disabled modules stay off.
            if (over.enabled) over.color = PinkGradient();
            var bySpeed = particle.colorBySpeed;
            if (bySpeed.enabled) bySpeed.color = PinkGradient();
            var trails = particle.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = PinkGradient();
                trails.colorOverTrail = PinkGradient();
            }
        }

        /// <summary>
        /// A new Gradient is made on each call. Alpha falls from 0.9 through 0.65 to 0, so
        /// particles and trails fade out at the end of their life.
        /// </summary>
        static ParticleSystem.MinMaxGradient PinkGradient()
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(NeonWhite, 0f),
                    new GradientColorKey(NeonPink, 0.35f),
                    new GradientColorKey(NeonPinkSoft, 0.70f),
                    new GradientColorKey(NeonWhite, 1f)
                },
                new[] {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0.65f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        static void RecolorRenderer(Renderer renderer, bool stripFireRamp)
        {
            if (!renderer) return;
            // Reading renderer.materials gives this renderer its own material instances, so
            // tinting does not change shared material assets; the array is assigned back
            // afterward.
            Material[] materials = renderer.materials;
            for (int i = 0; i < materials.Length; i++)
                RecolorMaterial(materials[i], stripFireRamp);
            renderer.materials = materials;
        }

        static void RecolorMaterial(Material material, bool stripFireRamp)
        {
            if (!material) return;
            // The base tint sits 28% of the way from pink toward white.
            Color color = Color.Lerp(NeonPink, NeonWhite, 0.28f);
            material.color = color;
            SetColorIfPresent(material, "_Color", color);
            SetColorIfPresent(material, "_TintColor", color);
            SetColorIfPresent(material, "_EmColor", NeonPinkSoft);
            // Emission is scaled by 2.2 so it can exceed 1 and read as HDR glow.
            SetColorIfPresent(material, "_EmissionColor", NeonPinkSoft * 2.2f);
            SetColorIfPresent(material, "_FlashColor", NeonWhite);
            SetFloatIfPresent(material, "_EmPower", 3.5f);
            SetFloatIfPresent(material, "_Boost", 1.15f);

            // Clearing _RemapTex removes the shader's color ramp lookup. This happens only when
            // the flag is set and the shader declares the property.
            if (stripFireRamp && material.HasProperty("_RemapTex"))
                material.SetTexture("_RemapTex", null);
        }

        static void SetColorIfPresent(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }

        static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
    }
}
