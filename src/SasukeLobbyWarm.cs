/*
 * Pre-renders the character-select display once loading ends. Install stores the prefab and hooks
 * onLoad. Begin then creates a persistent host, whose Start coroutine clones the prefab far below
 * the world, strips its preview controllers and renders it twice into a small texture, applying
 * the display skin between the two renders. Every stage logs and skips ahead on an exception,
 * cleanup always runs, and the elapsed time is stored in LastMs.
 */
using R2API;
using RoR2;
using System.Collections;
using UnityEngine;

namespace EvriNia
{
    // Renders the character-select display once, off screen, when the game finishes
    // loading, so its first real appearance doesn't pay the first-render cost.
    public sealed class SasukeLobbyWarm : MonoBehaviour
    {
        private static GameObject display;

        /// <summary>
        /// Must run before loading finishes, because only the onLoad event starts the work.
        /// </summary>
        public static void Install(GameObject displayPrefab)
        {
            display = displayPrefab;
            RoR2Application.onLoad += Begin;
        }

        private static void Begin()
        {
            try
            {
                if (!display) return;
                var go = new GameObject("SasukeLobbyWarm");
                Object.DontDestroyOnLoad(go);
                go.AddComponent<SasukeLobbyWarm>();
            }
            catch (System.Exception ex)
            {
                Log.Info("SASUKE_WARM skipped: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static float LastMs = -1f; // -1 = never completed

        /// <summary>
        /// C# forbids yield return inside a try block with a catch clause, so setup and each render
        /// have their own try blocks with the yields between them. ok carries success from one
        /// stage to the next.
        /// </summary>
        private IEnumerator Start()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            GameObject inst = null, camGo = null, lightGo = null;
            RenderTexture rt = null;
            bool ok = false;
            try
            {
                // Deactivate the source during the clone so Awake/OnEnable wait until
                // the preview controllers have been removed.
                var far = new Vector3(0f, -30000f, 0f);
                bool wasActive = display.activeSelf;
                display.SetActive(false);
                try { inst = Object.Instantiate(display, far, Quaternion.identity); }
                finally { display.SetActive(wasActive); }
                inst.name = "SasukeLobbyWarmDisplay";

                // The preview controllers must not run on this off-screen copy.
                foreach (var ctrl in inst.GetComponentsInChildren<CharacterSelectSurvivorPreviewDisplayController>(true))
                    Object.DestroyImmediate(ctrl);

                inst.SetActive(true);

                camGo = new GameObject("SasukeLobbyWarmCamera");
                // The camera sits 3.2 units ahead of the clone and 1.1 above it, looking back at
                // it and slightly down.
                camGo.transform.position = far + new Vector3(0f, 1.1f, 3.2f);
                camGo.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -0.15f, -1f));
                var cam = camGo.AddComponent<Camera>();
                // Disabled, the camera draws only on the two explicit Render calls.
                cam.enabled = false;                  // rendered by hand, below
                cam.renderingPath = RenderingPath.DeferredShading;
                cam.allowHDR = true;
                cam.allowMSAA = false;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 20f;
                cam.fieldOfView = 50f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                rt = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGBHalf);
                cam.targetTexture = rt;

                // a light with soft shadows, so shadow rendering is warmed as well
                lightGo = new GameObject("SasukeLobbyWarmLight");
                lightGo.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
                var l = lightGo.AddComponent<Light>();
                l.type = LightType.Directional;
                l.shadows = LightShadows.Soft;
                l.intensity = 1f;

                ok = true;
            }
            catch (System.Exception ex)
            {
                Log.Info("SASUKE_WARM setup failed: " + ex.GetType().Name + " " + ex.Message);
            }
            if (ok)
            {
                // Two rendered frames: one before and one after applying the display skin.
                yield return null;
                yield return new WaitForEndOfFrame();
                try
                {
                    camGo.GetComponent<Camera>().Render();
                    var skin = inst.GetComponentInChildren<SasukeDisplaySkin>(true);
                    // The skin is applied after the first render, so the second render draws the
                    // skinned display.
                    if (skin) skin.Apply(1u);
                }
                catch (System.Exception ex)
                {
                    ok = false;
                    Log.Info("SASUKE_WARM draw failed: " + ex.GetType().Name + " " + ex.Message);
                }
                if (ok)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    try { camGo.GetComponent<Camera>().Render(); }
                    catch (System.Exception ex)
                    {
                        ok = false;
                        Log.Info("SASUKE_WARM draw failed: " + ex.GetType().Name + " " + ex.Message);
                    }
                }
            }

            // This cleanup runs on every path, including failures, and touches only the objects
            // that were created.
            if (inst) Object.Destroy(inst);
            if (camGo) Object.Destroy(camGo);
            if (lightGo) Object.Destroy(lightGo);
            if (rt) { rt.Release(); Object.Destroy(rt); }

            // LastMs covers setup, both frame waits and cleanup, not the draw cost alone.
            LastMs = (float)watch.Elapsed.TotalMilliseconds;
            Log.Info("SASUKE_WARM lobby display prepared=" + ok.ToString()
                   + " in " + LastMs.ToString("0") + " ms (2 frames, end of loading)");
            Object.Destroy(gameObject);
        }
    }
}
