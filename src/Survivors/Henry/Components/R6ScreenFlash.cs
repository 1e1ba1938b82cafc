/*
 * Draws a full-screen white flash that fades over FlashDuration and can briefly slow game time as
 * a hit-stop. Both go through one persistent instance created on the first Play. Play restarts the
 * fade each time. While the hit-stop coroutine runs, stopping is set, so overlapping calls don't
 * stack slowdowns. OnDisable restores time if the object goes away in the middle of a stop.
 */
using System.Collections;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 몸 터지는 연출. 흰색 화면 플래시 + 히트스톱.
    public class R6ScreenFlash : MonoBehaviour
    {
        public const float FlashAlpha = 0.85f;
        public const float FlashDuration = 0.25f;
        public const float HitstopDuration = 0.12f;
        public const float HitstopTimeScale = 0.02f;

        private static R6ScreenFlash instance;
        /// <summary>
        /// Starting far in the past keeps the alpha non-positive until the first Play.
        /// </summary>
        private float flashStart = -99f;
        private bool stopping;

        private static R6ScreenFlash Get()
        {
            if (instance) return instance;
            var go = new GameObject("R6ScreenFlash");
            DontDestroyOnLoad(go);   // 씬 넘어가도 (명복/회수) 끝까지 보이게
            instance = go.AddComponent<R6ScreenFlash>();
            return instance;
        }

        public static void Play(bool hitstop)
        {
            var flash = Get();
            flash.flashStart = Time.unscaledTime;
            if (hitstop && !flash.stopping) flash.StartCoroutine(flash.Hitstop());
        }

        // 잠깐만 정지. 다른 히트스톱(타격감 모드)이 먼저 잡고 있는 중이면 건드리지 않음
        private IEnumerator Hitstop()
        {
            // Skips the stop when time already runs below half speed, leaving an existing slowdown
            // or pause untouched.
            if (Time.timeScale < 0.5f) yield break;
            stopping = true;
            float before = Time.timeScale;
            Time.timeScale = HitstopTimeScale;
            // A realtime wait is needed because scaled time barely advances; 0.12 s of scaled time
            // at 0.02 would take 6 real seconds.
            yield return new WaitForSecondsRealtime(HitstopDuration);
            // 그 사이 다른 값(일시정지 메뉴 등)으로 바뀌었으면 그대로 두고, 아니면 원래대로
            if (Mathf.Approximately(Time.timeScale, HitstopTimeScale)) Time.timeScale = before;
            stopping = false;
        }

        private void OnGUI()
        {
            // a runs from 1 to 0 over 0.25 s, and squaring it speeds the falloff: halfway through,
            // alpha is 0.85 × 0.25 ≈ 0.21.
            float a = 1f - (Time.unscaledTime - flashStart) / FlashDuration;
            if (a <= 0f) return;
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, FlashAlpha * a * a);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);   // 처음 번쩍이고 서서히 투명해짐
            GUI.color = prev;
        }

        private void OnDisable()
        {
            if (stopping && Mathf.Approximately(Time.timeScale, HitstopTimeScale)) Time.timeScale = 1f;
            stopping = false;
        }
    }
}
