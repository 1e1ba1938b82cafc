/*
 * Plays a synthesized heartbeat from a host object at a fixed interval. Attach first builds the
 * clip once per process through Make, which registers its samples with KingAudio under the pool's
 * single name, and then adds the component. Each component's Update counts a timer down, plays the
 * pool when it reaches zero, and resets the timer to the interval.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using RoR2;
using RoR2.Audio;
using R2API;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>
    /// Heartbeat sound repeated at a fixed interval on the host object. The clip is
    /// synthesized once and registered with KingAudio.
    /// </summary>
    public class KingHeartbeat : MonoBehaviour
    {
        // The single heartbeat clip.
        public static readonly string[] Pool = { "king_heartbeat" };
        /// <summary>
        /// Set on the first Make so later Attach calls reuse the registered clip.
        /// </summary>
        static bool made;

        public float interval = 0.6f;
        public float volume = 1f;

        static void Make()
        {
            if (made) return;
            made = true;
            // Synthesized double-thump beat: a full thump, then a softer one 0.17 s later,
            // in a 0.45 s clip at 48 kHz.
            const int rate = 48000;
            // 48000 × 0.45 gives 21600 samples.
            int n = (int)(rate * 0.45f);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // The second thump starts at 0.17 s, so samples before index 8160 contain only the
                // first.
                d[i] = 0.9f * (Thump(t, 0f, 1f) + Thump(t, 0.17f, 0.75f));
            }
            KingAudio.AddClip(Pool[0], d);
        }

        static float Thump(float t, float at, float amp)
        {
            float u = t - at;
            if (u < 0f) return 0f;
            // The attack ramps linearly over 2.5 ms (1/400 s), then the sound decays exponentially
            // at rate 28 per second.
            float env = Mathf.Exp(-u * 28f) * Mathf.Clamp01(u * 400f);
            return amp * env * (0.8f * Mathf.Sin(2 * Mathf.PI * 52f * u)    // body
                              + 0.35f * Mathf.Sin(2 * Mathf.PI * 95f * u)); // knock
        }

        public static KingHeartbeat Attach(GameObject host)
        {
            Make();
            return host.AddComponent<KingHeartbeat>();
        }

        /// <summary>
        /// Starts at zero, so the first beat plays on the first Update.
        /// </summary>
        float timer;
        void Update()
        {
            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                KingAudio.Play(Pool, gameObject, volume, 1f, false, 0f);
                // The timer is reset rather than carrying over the overshoot, so beats land on
                // frame boundaries at least one interval apart.
                timer = interval;
            }
        }
    }
}
