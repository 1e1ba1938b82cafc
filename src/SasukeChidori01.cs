/*
 * Builds the bolt, ball and debris materials and registers a one-shot impact effect, all once
 * through Prepare. Bolt and ball textures go through Gray before becoming materials; debris is
 * used as loaded. The other helpers give variant colours, ball flipbook UVs, and world-space bolt
 * LineRenderers that Jag fills with kinked points.
 */
using RoR2;
using UnityEngine;

namespace EvriNia
{
    // Chidori bolt, ball and debris materials, plus the impact detonation prefab.
    public static class SasukeChidori01
    {
        public static Material BallOverlay, BoltAdd, BoltBlack, BallAdd, BallBlack, Debris;
        static bool ready;

        // Rebuild as grayscale, additive-ready: RGB lifted toward white, the alpha scaled by the
        // normalised brightness so luminance IS visibility.
        static Texture2D Gray(Texture2D src)
        {
            var px = src.GetPixels();
            // Starting at 0.001 keeps a fully black texture from dividing by zero.
            float mx = 0.001f;
            foreach (var c in px) mx = Mathf.Max(mx, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) / mx;
                // Example: grey 0.5 with mx 1 gives rgb 0.8 and a channel value of 0.91, while lum
                // 0.5 halves the alpha.
                float rgb = Mathf.Clamp01((c.r + c.g + c.b) / 3f / mx * 1.6f);
                px[i] = new Color(Mathf.Lerp(0.55f, 1f, rgb), Mathf.Lerp(0.55f, 1f, rgb), Mathf.Lerp(0.55f, 1f, rgb), c.a * lum);
            }
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            t.SetPixels(px);
            t.wrapMode = TextureWrapMode.Clamp;
            // The second argument makes the texture non-readable after upload, so its pixels
            // cannot be read back later.
            t.Apply(true, true);
            return t;
        }

        public static void Prepare()
        {
            if (ready) return;
            ready = true;
            SasukeFire01.Prepare();

            var bolt = Gray(SasukeFire01.Load("Chidori", "d02_20cdr03_0.png"));
            var ball = Gray(SasukeFire01.Load("Chidori", "d02_20cdr06_0.png"));
            BoltAdd = SasukeFire01.Mat(bolt, true, Color.white, 1.35f);
            BoltBlack = SasukeFire01.Mat(bolt, false, Color.white, 1.2f);
            BallAdd = SasukeFire01.Mat(ball, true, Color.white, 2.0f);
            BallOverlay = SasukeFire01.Mat(ball, true, Color.white, 2.0f);
            // ZTest Always lets the overlay ball draw through geometry in front of it.
            BallOverlay.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            BallOverlay.renderQueue = 3003;
            BallBlack = SasukeFire01.Mat(ball, false, Color.white, 1.2f);
            // Debris flipbook, used as loaded (not grayscaled).
            Debris = SasukeFire01.Mat(SasukeFire01.Load("Chidori", "d02_20cdr08_0.png"), false, Color.white, 1f);

            // The impact detonation: an unpooled one-shot effect carrying SasukeChidoriBlast.
            var go = new GameObject("SasukeChidoriBlast01");
            var ec = go.AddComponent<EffectComponent>();
            ec.applyScale = false;
            var va = go.AddComponent<VFXAttributes>();
            va.DoNotPool = true;
            go.AddComponent<SasukeChidoriBlast>();
            // The clone becomes the registered effect, and the temporary template is destroyed
            // right away.
            impact = R2API.PrefabAPI.InstantiateClone(go, "SasukeChidoriBlast01Prefab", false);
            Object.DestroyImmediate(go);
            Modules.Content.CreateAndAddEffectDef(impact);
        }

        public static UnityEngine.GameObject impact;

        // Variants: 0/1 WHITE (blue / purple), 2 BLACK
        public static Color Main(int v) { return v == 2 ? new Color(0.02f, 0.02f, 0.03f) : v == 1 ? new Color(0.72f, 0.25f, 1f) : new Color(0.22f, 0.5f, 1f); }

        public static Color Hot(int v) { return v == 2 ? Color.white : v == 1 ? new Color(0.92f, 0.75f, 1f) : new Color(0.85f, 0.92f, 1f); }

        // Eight-frame ball flipbook in a 4x2 grid: scale and offset of frame i (wraps around).
        public static Vector4 BallFrame(int i)
        {
            // Double modulo maps negatives into range: -1 becomes 7.
            i = ((i % 8) + 8) % 8;
            // Frames 0 to 3 use the row at v offset 0.5 and frames 4 to 7 the row at 0; frame 5
            // gets offset (0.25, 0).
            return new Vector4(0.25f, 0.5f, (i % 4) * 0.25f, i < 4 ? 0.5f : 0f);
        }

        public static LineRenderer Bolt(Transform parent, string name, bool black)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            var l = g.AddComponent<LineRenderer>();
            l.sharedMaterial = black ? BoltBlack : BoltAdd;
            l.textureMode = LineTextureMode.Stretch;
            // Unlike SasukeArc lines, these take world coordinates, so Jag's endpoints must be
            // world positions.
            l.useWorldSpace = true;
            l.numCapVertices = 0;
            l.alignment = LineAlignment.View;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        // Jitter kinks in the middle, pinned at both ends
        public static void Jag(LineRenderer l, Vector3 a, Vector3 b, float jitter)
        {
            // Works on the positionCount already set by the caller; with zero points nothing is
            // written.
            int n = l.positionCount;
            Vector3 d = b - a;
            Vector3 perp = Vector3.Cross(d, UnityEngine.Random.onUnitSphere).normalized;
            for (int i = 0; i < n; i++)
            {
                float sp = (float)i / (n - 1);
                // The sine weight gives full jitter at the midpoint and about 0.71 at the quarter
                // points, fading to zero at the ends.
                float wgt = Mathf.Sin(sp * Mathf.PI);
                Vector3 kink = (i == 0 || i == n - 1) ? Vector3.zero
                    : (UnityEngine.Random.insideUnitSphere * 0.7f + perp * UnityEngine.Random.Range(-1f, 1f)) * jitter * wgt;
                l.SetPosition(i, a + d * sp + kink);
            }
        }
    }
}
