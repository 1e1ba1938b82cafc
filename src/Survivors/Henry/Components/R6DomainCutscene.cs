/*
 * Plays a short full-screen ultimate cutscene overlay. Play loads the pose frames once, stamps the
 * start time on a single persistent host component and, in single player, freezes game time for
 * 1.5 real seconds. OnGUI then draws against unscaled time for 1.6 seconds: a darkening veil, a
 * tilted red band, the animated character frames, two black bands with the ULTIMATE caption and a
 * closing white flash. The frames sit in static storage shared by every call, and the freeze
 * coroutine and OnDisable put Time.timeScale back between them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    public class R6DomainCutscene : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Get. A destroyed host compares false under Unity's null check, so Get
        /// then builds a new one.
        /// </summary>
        private static R6DomainCutscene instance;

        // 캐릭터 그림이 나타나기 시작하는 시각과 프레임 재생 속도
        public const float FrameStart = 0.3f;
        public const float FrameRate = 15f;

        /// <summary>
        /// Filled at most once by LoadPose. An empty list means the overlay plays without the
        /// character image.
        /// </summary>
        private static readonly List<Texture2D> frames = new List<Texture2D>();
        /// <summary>
        /// Set before loading starts, so a failed or partial load is never retried.
        /// </summary>
        private static bool poseTried;

        /// <summary>
        /// True while the Freeze coroutine holds time at zero. It stops a second Play from stacking
        /// a freeze whose saved scale would already be zero.
        /// </summary>
        private bool freezing;
        /// <summary>
        /// Far in the past, so OnGUI's elapsed time exceeds the 1.6 s duration and nothing is drawn
        /// until Play runs.
        /// </summary>
        private float start = -99f;
        private GUIStyle textStyle;

        private static R6DomainCutscene Get()
        {
            if (instance)
                return instance;

            GameObject host = new GameObject("R6DomainCutscene");
            // Keeps the host across scene loads so the static instance stays usable.
            Object.DontDestroyOnLoad(host);
            instance = host.AddComponent<R6DomainCutscene>();
            return instance;
        }

        public static bool Play()
        {
            LoadPose();
            R6DomainCutscene cutscene = Get();
            // The overlay starts here whether or not time gets frozen; the return value only
            // reports whether a freeze began.
            cutscene.start = Time.unscaledTime;
            // Freezes only in single player, only while time runs near normal speed, and only when
            // not already frozen.
            if (RoR2.RoR2Application.isInSinglePlayer && Time.timeScale > 0.5f && !cutscene.freezing)
            {
                cutscene.StartCoroutine(cutscene.Freeze());
                return true;
            }
            return false;
        }

        private static void LoadPose()
        {
            if (poseTried)
                return;
            poseTried = true;

            try
            {
                // Numbered frames domain_pose_00 to domain_pose_99 are read in order, and the
                // first missing number ends the sequence, so frames after a gap are never loaded.
                for (int index = 0; index < 100; index++)
                {
                    string path = EvriNia.Modules.Asset.FindModFile("Images", string.Format("domain_pose_{0:00}.png", index));
                    if (path == null)
                        break;
                    frames.Add(LoadTexture(path));
                }

                // Falls back to one unnumbered image when no numbered frame exists.
                if (frames.Count == 0)
                {
                    string single = EvriNia.Modules.Asset.FindModFile("Images", "domain_pose.png");
                    if (single != null)
                        frames.Add(LoadTexture(single));
                }

                if (frames.Count == 0)
                    Log.Warning("[R6] 컷신 캐릭터 그림(domain_pose_XX.png) 없음 → 그림 없이 진행");
                else
                    Log.Info(string.Format("[R6] 컷신 캐릭터 프레임 {0}장", frames.Count));
            }
            catch (System.Exception e)
            {
                // Frames added before the exception stay in the list and are still drawn.
                Log.Warning("[R6] 컷신 그림 읽기 실패: " + e.Message);
            }
        }

        private static Texture2D LoadTexture(string path)
        {
            // The 2x2 size is only a starting size; LoadImage resizes the texture to the decoded
            // image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path));
            texture.filterMode = FilterMode.Bilinear;
            // Clamp keeps bilinear sampling at the borders from blending in pixels from the
            // opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        private IEnumerator Freeze()
        {
            freezing = true;
            // The saved scale is written back only if timeScale is still zero, so a speed change
            // made during the freeze is kept.
            float before = Time.timeScale;
            Time.timeScale = 0f;
            // Waits in real time, since a scaled wait would never finish at timeScale zero.
            yield return new WaitForSecondsRealtime(1.5f);
            if (Time.timeScale == 0f)
                Time.timeScale = before;
            freezing = false;
        }

        private void OnDisable()
        {
            // Disabling the host stops the coroutine, so time is forced back to 1 here instead of
            // to the saved scale.
            if (freezing && Time.timeScale == 0f)
                Time.timeScale = 1f;
            freezing = false;
        }

        /// <summary>
        /// Cubic ease-out clamped to 0..1. For example, x = 0.5 gives 1 - 0.5³ = 0.875, so motion
        /// is fast at first and settles at the end.
        /// </summary>
        private static float EaseOut(float x)
        {
            x = Mathf.Clamp01(x);
            float inverse = 1f - x;
            return 1f - inverse * inverse * inverse;
        }

        private void OnGUI()
        {
            float duration = 1.6f;
            // Unscaled time keeps the overlay running while timeScale is zero.
            float elapsed = Time.unscaledTime - start;
            if (elapsed < 0f || elapsed > duration)
                return;

            float width = Screen.width;
            float height = Screen.height;
            // Fades everything out over the last 0.25 s; at elapsed 1.5, fade = 0.1 / 0.25 = 0.4.
            float fade = elapsed > duration - 0.25f ? Mathf.Clamp01((duration - elapsed) / 0.25f) : 1f;

            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;

            // 화면 어둡게
            GUI.color = new Color(0f, 0f, 0f, 0.8f * Mathf.Clamp01(elapsed / 0.15f) * fade);
            GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);

            // Built lazily inside OnGUI, where GUI.skin can be read. The font size is refreshed on
            // every call so it follows the screen height.
            if (textStyle == null)
            {
                textStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Overflow
                };
            }
            textStyle.fontSize = Mathf.RoundToInt(height * 0.085f);

            // 가운데 붉은 띠
            GUIUtility.RotateAroundPivot(-9f, new Vector2(width * 0.5f, height * 0.5f));
            float bandWidth = width * 1.8f;
            float bandX = -width * 0.4f;
            float redSlide = EaseOut((elapsed - 0.2f) / 0.22f);
            // Slides in from the right between 0.2 and 0.42 s. At redSlide 0 the band's x is -0.4w
            // + 1.6w = 1.2w, fully off screen; at 1 it rests at -0.4w, and its 1.8w width keeps
            // the tilted ends covered.
            Rect redBand = new Rect(bandX + (1f - redSlide) * width * 1.6f, height * 0.28f, bandWidth, height * 0.44f);
            DrawBand(redBand, new Color(0.32f, 0f, 0.02f, 0.97f * fade), fade);
            GUI.color = new Color(0.6f, 0.02f, 0.04f, 0.6f * fade);
            // A brighter strip over the lower 55% of the red band gives it a two-tone look.
            GUI.DrawTexture(new Rect(redBand.x, redBand.y + redBand.height * 0.45f, redBand.width, redBand.height * 0.55f), Texture2D.whiteTexture);
            // Resetting the matrix here draws the character upright on top of the red band.
            GUI.matrix = oldMatrix;

            // 캐릭터 그림
            if (frames.Count > 0 && elapsed >= FrameStart)
            {
                // Frames advance at 15 per second from 0.3 s and hold on the last one. At elapsed
                // 0.5, floor(0.2 × 15) = 3 picks the fourth frame.
                int frameIndex = Mathf.Clamp(Mathf.FloorToInt((elapsed - FrameStart) * FrameRate), 0, frames.Count - 1);
                Texture2D frame = frames[frameIndex];
                float frameAlpha = EaseOut((elapsed - FrameStart) / 0.12f);
                float frameHeight = height * 0.66f;
                // Width follows the image's aspect ratio so the 66%-height frame isn't stretched;
                // a missing or zero-height texture falls back to square.
                float aspect = frame && frame.height > 0 ? (float)frame.width / (float)frame.height : 1f;
                float frameWidth = frameHeight * aspect;
                GUI.color = new Color(1f, 1f, 1f, frameAlpha * fade);
                if (frame)
                    GUI.DrawTexture(new Rect(width * 0.5f - frameWidth * 0.5f, height * 0.5f - frameHeight * 0.55f, frameWidth, frameHeight), frame, ScaleMode.StretchToFill, true);
            }

            // 위아래 검은 띠
            GUIUtility.RotateAroundPivot(-9f, new Vector2(width * 0.5f, height * 0.5f));
            // The black bands are drawn after the character so they overlap it. The top band
            // slides in from the left starting at 0.08 s, and the bottom one starts at 0.34 s.
            float topSlide = EaseOut((elapsed - 0.08f) / 0.2f);
            Rect topBand = new Rect(bandX - (1f - topSlide) * width * 1.6f, height * 0.1f, bandWidth, height * 0.16f);
            DrawBand(topBand, new Color(0.02f, 0.02f, 0.02f, 0.97f * fade), fade);
            // The caption rect starts 0.55 screen widths into the top band, so it moves with the
            // band.
            DrawText(new Rect(topBand.x + width * 0.55f, topBand.y, width * 0.7f, topBand.height), "ULTIMATE", fade);
            float bottomSlide = EaseOut((elapsed - 0.34f) / 0.2f);
            DrawBand(new Rect(bandX - (1f - bottomSlide) * width * 1.6f, height * 0.74f, bandWidth, height * 0.16f), new Color(0.02f, 0.02f, 0.02f, 0.97f * fade), fade);
            GUI.matrix = oldMatrix;

            // 끝 무렵 흰 섬광
            float flash = elapsed - (duration - 0.18f);
            // A triangle-shaped flash over the last 0.18 s. Alpha rises from 0 at 1.42 s to 0.9 at
            // 1.51 s and falls back to 0 at 1.6 s; it ignores fade, so it peaks while the rest
            // fades out.
            if (flash > 0f)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.9f * (1f - Mathf.Abs(flash / 0.09f - 1f)));
                GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);
            }

            // Only the color is restored here, because the matrix was already reset after each
            // tilted section.
            GUI.color = oldColor;
        }

        private static void DrawBand(Rect rect, Color fill, float fade)
        {
            GUI.color = fill;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Edge lines are 0.4% of screen height but at least 2 px, for example 4.32 px at 1080.
            float edge = Mathf.Max(2f, Screen.height * 0.004f);
            GUI.color = new Color(1f, 1f, 1f, 0.9f * fade);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, edge), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - edge, rect.width, edge), Texture2D.whiteTexture);
        }

        private void DrawText(Rect rect, string text, float fade)
        {
            float shadow = Mathf.Max(2f, Screen.height * 0.004f);
            // Two black copies offset down-left and down-right form a shadow under the white text,
            // which is drawn last.
            textStyle.normal.textColor = new Color(0f, 0f, 0f, fade);
            GUI.Label(new Rect(rect.x + shadow, rect.y + shadow, rect.width, rect.height), text, textStyle);
            GUI.Label(new Rect(rect.x - shadow, rect.y + shadow, rect.width, rect.height), text, textStyle);
            textStyle.normal.textColor = new Color(1f, 1f, 1f, fade);
            GUI.Label(rect, text, textStyle);
        }
    }
}
