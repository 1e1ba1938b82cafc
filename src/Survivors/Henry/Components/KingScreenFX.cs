/*
 * Shows short full-screen post-process effects by spawning one self-destroying object per call.
 * Each public effect method builds its own settings and a weight curve, then hands them to Run.
 * Run creates a global, high-priority volume with a fresh profile, plus a component whose Update
 * sets the volume weight to peak times the curve over the duration. The static prewarmPeak is set
 * only while the warm-up methods run, and it makes Run use a tiny peak so the same effects play
 * almost invisibly. A sweep, hooked on the first Run, prunes destroyed volumes from the
 * post-processing local volume list once a second.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using RoR2;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>
    /// Timed full-screen overlay: a global post-process volume whose weight follows a curve
    /// scaled by a peak, destroyed together with its profile when the duration is over.
    /// </summary>
    public class KingScreenFX : MonoBehaviour
    {
        /// <summary>
        /// Assigned at the end of Run after the volume object is activated; Update guards it so a
        /// missing volume only skips the weight update.
        /// </summary>
        PostProcessVolume volume;
        /// <summary>
        /// age counts seconds since spawn, and age / duration maps it onto the curve's 0..1 time
        /// axis.
        /// </summary>
        float age, duration, peak;
        AnimationCurve curve;

        // Number of frame-spaced warm-up shapes handled by PrewarmStep.
        public const int PrewarmSteps = 4;
        /// <summary>
        /// Nonzero only inside the try blocks of Prewarm and PrewarmStep. Whenever it is positive,
        /// Run uses it in place of the requested peak. The finally blocks reset it to zero even if
        /// an effect method throws.
        /// </summary>
        static float prewarmPeak;

        // Once a second, drops destroyed volumes from the local volume list and tells every
        // post-process layer that the list changed.
        private static class Sweep
        {
            /// <summary>
            /// Guards against subscribing Tick more than once; being static, the subscription lasts
            /// for the whole application.
            /// </summary>
            static bool hooked;
            /// <summary>
            /// Starts at zero, so the first Tick after hooking sweeps immediately and then every
            /// second.
            /// </summary>
            static float t;

            public static void Hook()
            {
                if (hooked) return;
                hooked = true;
                RoR2Application.onUpdate += Tick;
            }

            static void Tick()
            {
                // Uses unscaled time so the sweep keeps its pace even when the time scale is zero.
                t -= Time.unscaledDeltaTime;
                if (t > 0f) return;
                t = 1f;
                var list = PostProcessVolume.localVolumes;
                // Unity's overloaded null check treats destroyed volumes as null. RemoveAll
                // returns how many it removed, so layers are notified only when the list actually
                // shrank.
                if (list == null || list.RemoveAll(v => v == null) == 0) return;
                // This scene-wide search runs only on sweeps that removed something.
                foreach (var layer in Object.FindObjectsOfType<PostProcessLayer>())
                    layer.OnLocalVolumesDirty();
            }
        }
        /// <summary>
        /// Created in Run and owned by this instance; OnDestroy frees it together with its
        /// settings.
        /// </summary>
        PostProcessProfile profile;

        /// <summary>
        /// Full chromatic aberration plus negative lens distortion. EaseInOut from 1 to 0 starts at
        /// full weight and eases down to nothing by the end.
        /// </summary>
        public static void Chromatic(float duration)
        {
            var chroma = ScriptableObject.CreateInstance<ChromaticAberration>();
            chroma.enabled.Override(true);
            chroma.intensity.Override(1f);

            var lens = ScriptableObject.CreateInstance<LensDistortion>();
            lens.enabled.Override(true);
            lens.intensity.Override(-25f);

            Run(duration, 1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f), chroma, lens);
        }

        /// <summary>
        /// Colors drain toward green, a dark green vignette closes in and a slight radial
        /// squeeze is applied; snaps on fast, holds, and fades out at the end.
        /// </summary>
        public static void Sandevistan(float duration)
        {
            var grade = ScriptableObject.CreateInstance<ColorGrading>();
            grade.enabled.Override(true);
            grade.saturation.Override(-35f);
            grade.contrast.Override(12f);
            grade.colorFilter.Override(new Color(0.82f, 1f, 0.9f));

            var vignette = ScriptableObject.CreateInstance<Vignette>();
            vignette.enabled.Override(true);
            vignette.intensity.Override(0.32f);
            vignette.color.Override(new Color(0f, 0.12f, 0.08f));

            var lens = ScriptableObject.CreateInstance<LensDistortion>();
            lens.enabled.Override(true);
            lens.intensity.Override(-12f);

            // The caps keep keyframes ordered, since ease is at most 10% and hold at most 20% of
            // the duration. For duration 3: ease is 0.12 and hold is 0.5, giving keys at 0, 0.04,
            // about 0.833 and 1. For duration 0.3: ease is 0.03 and hold is 0.06, giving keys at
            // 0, 0.1, 0.8 and 1.
            float ease = Mathf.Min(0.12f, duration * 0.1f);
            float hold = Mathf.Min(0.5f, duration * 0.2f);
            var curve = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(ease / duration, 1f),
                new Keyframe(1f - hold / duration, 1f), new Keyframe(1f, 0f));
            Run(duration, 1f, curve, grade, vignette, lens);
        }

        /// <summary>
        /// High-contrast crimson grade with a red rim vignette, chromatic aberration and
        /// monochrome grain, pulsing in regular ticks for the whole duration.
        /// </summary>
        public static void Cyberpsycho(float duration)
        {
            var grade = ScriptableObject.CreateInstance<ColorGrading>();
            grade.enabled.Override(true);
            grade.saturation.Override(-22f);
            grade.contrast.Override(20f);
            grade.colorFilter.Override(new Color(1.0f, 0.62f, 0.60f));
            grade.postExposure.Override(0.2f);
            var vignette = ScriptableObject.CreateInstance<Vignette>();
            vignette.enabled.Override(true);
            vignette.intensity.Override(0.38f);
            vignette.smoothness.Override(0.55f);
            vignette.color.Override(new Color(0.45f, 0f, 0f));
            var chroma = ScriptableObject.CreateInstance<ChromaticAberration>();
            chroma.enabled.Override(true);
            chroma.intensity.Override(0.6f);
            // Sustained grain for the whole effect, not colored.
            var grain = ScriptableObject.CreateInstance<Grain>();
            grain.enabled.Override(true);
            grain.intensity.Override(0.3f);
            grain.size.Override(1.1f);
            grain.colored.Override(false);
            var keys = new AnimationCurve();
            // Roughly 1.6 pulses per second, never fewer than 2. Duration 0.3 rounds 0.48 to 0,
            // which becomes 2; duration 5 gives 8.
            int ticks = Mathf.Max(2, Mathf.RoundToInt(duration * 1.6f));
            keys.AddKey(0f, 0f);
            keys.AddKey(0.03f, 1f);             // strong onset, then regular ticks
            for (int i = 1; i < ticks; i++)
            {
                // Each inner tick boundary b dips to 0.7 just before it and returns to 1 at b.
                // With ticks 2, the keys are 0, 0.03, 0.48, 0.5 and 1.
                float b = (float)i / ticks;
                keys.AddKey(b - 0.02f, 0.7f);
                keys.AddKey(b, 1f);
            }
            keys.AddKey(1f, 0f);
            Run(duration, 1f, keys, grade, vignette, chroma, grain);
        }

        /// <summary>Hit-disruption FX: brief distortion, RGB split and grain
        /// that snaps to nothing, scaled by strength.</summary>
        public static void GlitchHit(float duration, float strength)
        {
            var grade = ScriptableObject.CreateInstance<ColorGrading>();
            grade.enabled.Override(true);
            grade.saturation.Override(-70f * strength);
            grade.contrast.Override(35f * strength);
            // Strength scales every graded value. At 0 the filter stays white and saturation and
            // contrast stay at zero; at 1 it is a full red tint.
            grade.colorFilter.Override(Color.Lerp(Color.white, new Color(1f, 0.35f, 0.35f), strength));
            var chroma = ScriptableObject.CreateInstance<ChromaticAberration>();
            chroma.enabled.Override(true);
            chroma.intensity.Override(1f);
            var lens = ScriptableObject.CreateInstance<LensDistortion>();
            lens.enabled.Override(true);
            // The sign is drawn at random on each call, so a hit either bulges or pinches the
            // screen.
            lens.intensity.Override(Random.value < 0.5f ? 35f * strength : -35f * strength);
            var grain = ScriptableObject.CreateInstance<Grain>();
            grain.enabled.Override(true);
            grain.intensity.Override(1f);
            grain.size.Override(1.6f);
            grain.colored.Override(true);
            // Starts at full weight, drops to 0.35 at 30% of the duration, flares back to 0.9 at
            // 45%, then fades to zero.
            var keys = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.3f, 0.35f),
                new Keyframe(0.45f, 0.9f), new Keyframe(1f, 0f));
            Run(duration, 1f, keys, grade, chroma, lens, grain);
        }

        /// <summary>
        /// Plays every FX shape once at a near-invisible peak so their first real use
        /// does not hitch.
        /// </summary>
        public static void Prewarm()
        {
            // Plays all four shapes in the same frame at weight at most 0.002; PrewarmStep spreads
            // the same work over separate calls.
            prewarmPeak = 0.002f;
            try
            {
                Cyberpsycho(0.3f);
                GlitchHit(0.3f, 1f);
                Sandevistan(0.3f);
                Chromatic(0.3f);
            }
            finally { prewarmPeak = 0f; }
        }

        /// <summary>
        /// One warm shape per call, for a frame-spaced warm-up queue. Returns false when
        /// nothing could be warmed yet.
        /// </summary>
        public static bool PrewarmStep(int i)
        {
            // No point yet if the post-processing manager doesn't exist; caller retries later.
            if (PostProcessManager.instance == null) return false;
            prewarmPeak = 0.002f;
            try
            {
                // Indices 0 to 3 match PrewarmSteps; any other index falls through to Chromatic.
                switch (i)
                {
                    case 0: Cyberpsycho(0.3f); break;
                    case 1: GlitchHit(0.3f, 1f); break;
                    case 2: Sandevistan(0.3f); break;
                    default: Chromatic(0.3f); break;
                }
            }
            finally { prewarmPeak = 0f; }
            // Returns true whenever the manager existed, because Run then always creates the
            // effect.
            return true;
        }

        public static void Darken(float duration)
        {
            var grade = ScriptableObject.CreateInstance<ColorGrading>();
            grade.enabled.Override(true);
            grade.postExposure.Override(-2.2f);
            grade.saturation.Override(-60f);

            var vignette = ScriptableObject.CreateInstance<Vignette>();
            vignette.enabled.Override(true);
            vignette.intensity.Override(0.55f);
            vignette.color.Override(new Color(0.25f, 0f, 0f));

            // Fades in over the first 15% of the duration, holds full weight until 85%, then fades
            // out.
            var curve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.15f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0f));
            Run(duration, 1f, curve, grade, vignette);
        }

        /// <summary>
        /// If the manager is missing, Run returns before creating anything, so the effect is
        /// dropped without a trace.
        /// </summary>
        static void Run(float duration, float peak, AnimationCurve curve, params PostProcessEffectSettings[] settings)
        {
            // Nothing to render into before the post-processing manager exists.
            if (PostProcessManager.instance == null)
            {
                foreach (var s in settings)
                    if (s) Destroy(s);
                return;
            }
            Sweep.Hook();
            var go = new GameObject("KingScreenFX");
            var fx = go.AddComponent<KingScreenFX>();
            fx.duration = duration;
            // A positive prewarmPeak overrides the requested peak, so warm-up runs are nearly
            // invisible.
            fx.peak = prewarmPeak > 0f ? prewarmPeak : peak;
            fx.curve = curve;

            // Placed on the post-process layer so the camera's post-process layer picks the volume
            // up.
            var box = new GameObject("KingScreenFX Volume") { layer = LayerIndex.postProcess.intVal };
            box.SetActive(false); // add components while inactive, then activate
            box.transform.SetParent(go.transform, false);
            var volume = box.AddComponent<PostProcessVolume>();
            volume.isGlobal = true;
            // The high priority lets this volume win over lower-priority global volumes that set
            // the same effects.
            volume.priority = 200f;
            volume.weight = 0f;     // driven by Update

            fx.profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            // Each effect method passes at most one settings object of each type into the profile.
            foreach (var s in settings)
                fx.profile.AddSettings(s);
            // sharedProfile makes the volume use this exact profile, which OnDestroy later frees.
            volume.sharedProfile = fx.profile;
            box.SetActive(true);
            fx.volume = volume;
        }

        /// <summary>
        /// Lets callers start the once-a-second sweep without playing an effect.
        /// </summary>
        public static void EnsureSweep() => KingScreenFX.Sweep.Hook();

        // Drives the peak-weighted curve and removes the effect when it has run its duration.
        void Update()
        {
            // Scaled time, so effects stretch in slow motion and stop advancing at time scale
            // zero.
            age += Time.deltaTime;
            // Clamping keeps the curve time at 1 on a last frame that overshoots the duration.
            if (volume) volume.weight = peak * curve.Evaluate(Mathf.Clamp01(age / duration));
            // Destroying the root also destroys the child volume object.
            if (age >= duration) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The profile and its settings were created by this instance and are destroyed with it.
            if (profile)
            {
                // The settings and the profile were made with CreateInstance rather than loaded as
                // assets, so they are destroyed here explicitly.
                foreach (var s in profile.settings)
                    if (s) Destroy(s);
                Destroy(profile);
            }
        }
    }
}
