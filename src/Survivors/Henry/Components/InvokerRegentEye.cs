/*
 * Records the particle colors, renderer materials and light colors of every particle system,
 * renderer and light under an eye object, including inactive ones, once per color scheme. It
 * switches between those snapshots at runtime. Configure builds the four snapshots by recoloring
 * the live object and capturing the result after each pass. Each frame, Update asks the owning
 * character model's body for a palette index. Apply switches only when that index changes or after
 * a re-enable. When it switches, it also updates the model's cached light colors and clears
 * particles already emitted.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Henry.Components
{
    public sealed class InvokerRegentEye : MonoBehaviour
    {
        [Serializable]
        public sealed class ParticlePalette
        {
            public ParticleSystem particle;
            public ParticleSystem.MinMaxGradient start;
            public ParticleSystem.MinMaxGradient lifetime;
            public ParticleSystem.MinMaxGradient speed;
            public ParticleSystem.MinMaxGradient trail;
            public ParticleSystem.MinMaxGradient trailLifetime;

            /// <summary>
            /// The module structs act as handles onto the live system, so assigning to the local
            /// copies changes the particle system itself. A destroyed or missing system is skipped.
            /// </summary>
            public void Apply()
            {
                if (!particle) return;
                var main = particle.main;
                main.startColor = start;
                var over = particle.colorOverLifetime;
                over.color = lifetime;
                var bySpeed = particle.colorBySpeed;
                bySpeed.color = speed;
                var trails = particle.trails;
                trails.colorOverTrail = trail;
                trails.colorOverLifetime = trailLifetime;
            }
        }

        [Serializable]
        public sealed class RendererPalette
        {
            public Renderer renderer;
            public Material[] materials;
        }

        [Serializable]
        public sealed class LightPalette
        {
            public Light light;
            public Color color;
        }

        [Serializable]
        public sealed class Palette
        {
            public ParticlePalette[] particles;
            public RendererPalette[] renderers;
            public LightPalette[] lights;

            /// <summary>
            /// Entries whose component has been destroyed are skipped. The three arrays themselves
            /// must be non-null, and Capture always fills them.
            /// </summary>
            public void Apply()
            {
                foreach (var p in particles) p.Apply();
                foreach (var r in renderers) if (r.renderer) r.renderer.sharedMaterials = r.materials;
                foreach (var l in lights) if (l.light) l.light.color = l.color;
            }

            /// <summary>
            /// Passing true includes inactive children, so objects hidden at capture time are still
            /// recorded and later restored. Each entry carries its own component reference, so
            /// Apply does not depend on the order the components are found in.
            /// </summary>
            public static Palette Capture(GameObject eye)
            {
                var particlesTemp = eye.GetComponentsInChildren<ParticleSystem>(true);
                var renderersTemp = eye.GetComponentsInChildren<Renderer>(true);
                var lightsTemp = eye.GetComponentsInChildren<Light>(true);
                var p = new Palette
                {
                    particles = new ParticlePalette[particlesTemp.Length], 
                    renderers = new RendererPalette[renderersTemp.Length], 
                    lights = new LightPalette[lightsTemp.Length]
                };
                for (var i = 0; i < particlesTemp.Length; ++i) p.particles[i] = new ParticlePalette
                {
                    particle = particlesTemp[i], 
                    start = particlesTemp[i].main.startColor, 
                    lifetime = particlesTemp[i].colorOverLifetime.color, 
                    speed = particlesTemp[i].colorBySpeed.color, 
                    trail = particlesTemp[i].trails.colorOverTrail, 
                    trailLifetime = particlesTemp[i].trails.colorOverLifetime
                };
                for (var i = 0; i < renderersTemp.Length; ++i) p.renderers[i] = new RendererPalette { renderer = renderersTemp[i], materials = renderersTemp[i].sharedMaterials };
                for (var i = 0; i < lightsTemp.Length; ++i) p.lights[i] = new LightPalette { light = lightsTemp[i], color = lightsTemp[i].color };
                return p;
            }
        }

        /// <summary>
        /// Apply's index picks these palettes in order: 0 classic, 1 nightfall, 2 soulbound, 3
        /// oracle.
        /// </summary>
        public Palette classic;
        public Palette nightfall;
        public Palette soulbound;
        public Palette oracle;
        private RoR2.CharacterModel model;
        /// <summary>
        /// applied is false until the first switch and again after every OnEnable. This forces the
        /// next Apply to run even when the index equals previousPalette.
        /// </summary>
        private bool applied;
        private int previousPalette;
        /// <summary>
        /// Each recolor pass changes the live eye in place. Classic is captured first and reapplied
        /// after every pass, so each pass starts from the untouched look rather than from the
        /// previous scheme. The eye is left showing classic. A missing eye is ignored.
        /// </summary>
        public static void Configure(GameObject eye)
        {
            if (!eye) return;
            var component = eye.AddComponent<InvokerRegentEye>();
            component.classic = Palette.Capture(eye);
            EldritchFireVisuals.RecolorNightfall(eye);
            component.nightfall = Palette.Capture(eye);
            component.classic.Apply();
            EldritchFireVisuals.RecolorSoulbound(eye);
            component.soulbound = Palette.Capture(eye);
            component.classic.Apply();
            EldritchFireVisuals.Recolor(eye);
            component.oracle = Palette.Capture(eye);
            component.classic.Apply();
        }
        void Start()
        {
            model = GetComponentInParent<RoR2.CharacterModel>();
            // Running Update straight away shows the correct palette on the first frame instead of
            // one frame later.
            Update();
        }
        void Update()
        {
            // The model is looked up again whenever it is missing, for example if the eye was
            // parented under the character only after Start.
            if (!model) model = GetComponentInParent<RoR2.CharacterModel>();
            if (model && model.body) Apply(InvokerSkinEffects.PaletteIndex(model.body));
        }
        /// <summary>
        /// true maps to index 1 (nightfall) and false to index 0 (classic).
        /// </summary>
        public void Apply(bool blue) => Apply(blue ? 1 : 0);
        public void Apply(int index)
        {
            if (applied && previousPalette == index) return;
            // Any other index falls back to classic; for example, 5 or -1 shows classic.
            var palette = index == 3 ? oracle : index == 2 ? soulbound : index == 1 ? nightfall : classic;
            // A null palette leaves applied and previousPalette unchanged, so the switch is tried
            // again on the next call.
            if (palette == null) return;
            palette.Apply();
            if (!model) model = GetComponentInParent<RoR2.CharacterModel>();
            // Each light this palette records is matched by reference against the model's
            // baseLightInfos, and that entry's stored default color is set to the color just
            // applied.
            if (model && model.baseLightInfos != null)
            {
                for (var i = 0; i < model.baseLightInfos.Length; ++i)
                    foreach (var cached in palette.lights)
                        if (model.baseLightInfos[i].light == cached.light) model.baseLightInfos[i].defaultColor = cached.color;
            }
            // Particles already emitted in the old colors are cleared. withChildren is false
            // because every child system has its own entry.
            foreach (var particle in palette.particles) if (particle.particle) particle.particle.Clear(false);
            applied = true;
            previousPalette = index;
        }

        /// <summary>
        /// Forces the palette to be reapplied the next time Update runs after re-enabling.
        /// </summary>
        void OnEnable() => applied = false;
    }
}
