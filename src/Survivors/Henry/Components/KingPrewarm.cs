/*
 * Runs one-off warm-up work once, hidden in the title or lobby scene, so the first real use does
 * not stall. Init hooks scene changes; entering title or lobby starts a persistent object whose
 * coroutine waits, then spreads the overlay, screen-effect and effect-prefab work over separate
 * frames. Static flags keep only one run active at a time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvriNia.Survivors.Henry.Components
{
    // Front-loads first-use costs (overlay shader, screen effects, effect prefabs) on the
    // title or lobby scene, where a stall is not noticed. Runs once per session.
    public class KingPrewarm : MonoBehaviour
    {
        /// <summary>
        /// Only a screen-effect step returning false keeps this false, letting a later title or
        /// lobby scene try again. Exceptions caught by Try do not.
        /// </summary>
        public static bool done;
        private static bool running;
        private float delay;

        public static void Init()
        {
            SceneManager.activeSceneChanged += OnScene;
        }

        private static void OnScene(Scene from, Scene to)
        {
            if (done) return;
            if (to.name == "title" || to.name == "lobby") Begin(1.5f);
        }

        public static void Begin(float delay)
        {
            if (done || running) return;
            running = true;
            GameObject go = new GameObject("KingPrewarm");
            // Kept across scene loads so a scene change cannot cut the sequence off partway.
            DontDestroyOnLoad(go);
            go.AddComponent<KingPrewarm>().delay = delay;
        }

        private IEnumerator Start()
        {
            // Wait until the scene has settled.
            yield return new WaitForSecondsRealtime(delay);
            bool ok = true;

            // Overlay shader.
            Try(KingPsychoOverlay.Prewarm);
            yield return null;
            yield return null;

            // Screen effects, one step per frame.
            for (int i = 0; i < 4; i++)
            {
                if (!KingScreenFX.PrewarmStep(i)) ok = false;
                yield return null;
            }

            // Effect systems — one instantiate each, far below the scene so nothing shows.
            Vector3 hidden = Vector3.down * 3000f;
            // Each prefab gets its own frame; missing prefabs are skipped but still take a frame.
            foreach (GameObject fx in new[] { KingAssets.redSparks, KingAssets.blackSmoke, KingAssets.redNova, KingAssets.fistImpact })
            {
                if (fx)
                    Try(delegate { KingAssets.Local(fx, hidden, Quaternion.identity, 0.01f); });
                yield return null;
            }
            done = ok;
            running = false;
            // The 3 s delay before removal leaves time for work started in the last frame to
            // finish.
            Destroy(gameObject, 3f);
        }

        private static void Try(System.Action a)
        {
            // Failures are logged and the sequence continues with the next step.
            try { a(); } catch (System.Exception e) { Log.Warning("[King] prewarm: " + e.Message); }
        }
    }
}
