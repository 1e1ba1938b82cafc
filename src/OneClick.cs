/*
 * Decides when a tap or hold of the attack button queues the attack, and draws forking lightning
 * arcs between two points from layered LineRenderers. SasukeArcs.Prepare builds the shared line
 * materials once, and every SasukeArc constructor calls it before creating glow, core and
 * dark-core renderers for each branch. Fire stores the endpoints, widths, colours and lifetime and
 * starts the clock. Tick must then run every frame: it reshapes the points at random intervals
 * through Shape, Jagged and Set, and repaints widths and colours until the lifetime runs out and
 * Off hides everything.
 */
using RoR2;
using UnityEngine;

namespace EvriNia
{
    // Tap-or-hold input latch. A release queues the attack. Holding past the buffer for HoldMin
    // seconds also queues it. The press time is static and shared, so a chained instance keeps
    // the clock of the press that started the chain.
    public sealed class OneClick
    {
        public static float HoldMin = 0.22f;
        private static float downSince;
        private bool released;
        /// <summary>
        /// Starts true so a button already held at construction does not restart the clock; only a
        /// press seen after a release resets downSince.
        /// </summary>
        private bool wasDown = true;

        public OneClick(bool chained)
        {
            // A chained instance leaves downSince as it was, so the hold time keeps counting from
            // the earlier press.
            if (!chained) downSince = Time.fixedTime;
        }

        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            if (!b.down)
            {
                // Released stays latched, so a release returns false and any later call with the
                // button down returns true.
                released = true;
                wasDown = false;
                return false;
            }
            if (!wasDown)
            {
                wasDown = true;
                downSince = Time.fixedTime;
            }
            // Example: with pastBuffer true and a press at 1.00 s, a call at 1.22 s returns true
            // because 1.22 - 1.00 >= 0.22.
            return released || (pastBuffer && Time.fixedTime - downSince >= HoldMin);
        }

        /// <summary>
        /// True only until the first not-down state has been seen by Queue.
        /// </summary>
        public bool Held(InputBankTest.ButtonState b) { return b.down && !released; }
    }

    // Shared materials for the lightning arcs. Layers: glow under, core on top, and a dark core
    // used by the black variant.
    public static class SasukeArcs
    {
        public static Material Glow, Core, DarkCore, Rim;
        private static bool ready;

        // Procedural alpha ramps across the line's width.
        public static void Prepare()
        {
            // Ready is set before building, so every later call returns at once and the materials
            // are created once and shared by all arcs.
            if (ready) return;
            ready = true;
            SasukeFire01.Prepare();
            var ramp = SasukeFire01.Procedural(64, (x, y) =>
            {
                // Subtracting exp(-5) makes d zero where |y| is 1; at y = 0, d is about 0.993, and
                // the 1.05 factor lifts it to a clamped alpha of 1.
                float d = Mathf.Exp(-y * y * 5f) - Mathf.Exp(-5f);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(d * 1.05f));
            });
            var hot = SasukeFire01.Procedural(64, (x, y) =>
            {
                // Alpha falls linearly from 1 at y = 0 to 0 at |y| >= 1, and the 1.2 power narrows
                // the bright centre.
                float n = Mathf.Clamp01(1f - Mathf.Abs(y));
                return new Color(1f, 1f, 1f, Mathf.Pow(n, 1.2f));
            });
            // The render queues fix the draw order: glow at 3003, then core and rim at 3004, then
            // the dark core at 3006, on top.
            Glow = SasukeFire01.Mat(ramp, true, Color.white, 1.5f); Glow.renderQueue = 3003;
            Core = SasukeFire01.Mat(hot, true, Color.white, 2.6f); Core.renderQueue = 3004;
            DarkCore = SasukeFire01.Mat(hot, false, Color.white, 1f); DarkCore.renderQueue = 3006;
            // The black RIM: edge pixels only — a hollow bright tube, NOT a brightened core.
            Rim = SasukeFire01.Mat(
                SasukeFire01.Procedural(64, (x, y) =>
                {
                    float r = Mathf.Abs(y);
                    // Alpha exists only for 0.5 < |y| < 1: at r = 0.62 it is 1, at r = 0.8 it is
                    // about 0.57, and at r = 1 it is 0.
                    float band = Mathf.Clamp01((r - 0.5f) / 0.12f) * Mathf.Clamp01((1f - r) / 0.35f);
                    return new Color(1f, 1f, 1f, band);
                }), true, Color.white, 2.6f);
            Rim.renderQueue = 3004;
        }

        static Material blackCore;

        public static Material BlackCore
        {
            get
            {
                // Unity's bool test also treats a destroyed material as missing, so a fresh copy
                // of CML2ChidoriPalette.Black is made on demand.
                if (!blackCore)
                {
                    blackCore = new Material(CML2ChidoriPalette.Black);
                    blackCore.renderQueue = 3006;
                }
                return blackCore;
            }
        }

        public static Color GlowColor(int v)
        {
            // Variant 2 is black and 1 is purple; any other value gets the blue variant 0 colour.
            if (v == 2) return new Color(0.85f, 0.86f, 0.9f); // black: hot grey-white
            return v == 1 ? new Color(0.68f, 0.28f, 1f) : new Color(0.32f, 0.55f, 1f);
        }

        public static Color CoreColor(int v)
        {
            if (v == 2) return Color.white;
            return v == 1 ? new Color(0.97f, 0.88f, 1f) : new Color(0.9f, 0.96f, 1f);
        }

    }

    // A jagged, forking, flickering lightning arc between two points. Each branch is glow + core
    // (+ dark core for black), sharing the rebuild so everything moves together.
    public sealed class SasukeArc
    {
        /// <summary>
        /// Records which material set the core and dark renderers carry, so Fire swaps materials
        /// only when the variant crosses into or out of black.
        /// </summary>
        bool matBlack;
        struct Branch { public LineRenderer g, c, d; }
        /// <summary>
        /// Index 0 is the main bolt and the rest are forks; each branch owns three renderers
        /// sharing the same points.
        /// </summary>
        private readonly Branch[] br;

        public bool on;
        public bool darkOnly;

        /// <summary>
        /// Born and life give the normalised age; nextShape is the time of the next reshape.
        /// </summary>
        private float born, life, nextShape;
        private Vector3 a, b;
        private float coreW, glowW, glowA;
        private int forks, kinks;
        private Color glowC, coreC;
        private bool black;

        public SasukeArc(Transform parent, int maxForks)
        {
            SasukeArcs.Prepare();
            // One main branch plus maxForks forks; a maxForks of 0 gives a bolt with no forks.
            br = new Branch[1 + maxForks];
            for (int i = 0; i < br.Length; i++)
            {
                br[i].g = Line(parent, SasukeArcs.Glow);
                br[i].c = Line(parent, SasukeArcs.Core);
                br[i].d = Line(parent, SasukeArcs.DarkCore);
            }
        }

        static LineRenderer Line(Transform p, Material m)
        {
            var g = new GameObject("Chidori arc");
            g.transform.SetParent(p, false);
            var l = g.AddComponent<LineRenderer>();
            l.sharedMaterial = m;
            l.useWorldSpace = false; // points are in parent-local space: carry rides the parent
            l.textureMode = LineTextureMode.Stretch;
            l.alignment = LineAlignment.View; // flat ribbon facing the camera = the bolt reads as ONE line, not a tube
            // No caps or corners
            l.numCapVertices = 0;
            l.numCornerVertices = 0;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.enabled = false;
            return l;
        }

        public void Off()
        {
            // Fire re-enables the arc, and the next Tick's Shape turns the needed renderers back
            // on through Set.
            on = false;
            foreach (var k in br)
            {
                k.g.enabled = false;
                k.c.enabled = false;
                k.d.enabled = false;
            }
        }

        /// <summary>
        /// Static scratch offsets, reused by every Jagged call on every arc; their size matches
        /// MaxPts, the most points Jagged produces.
        /// </summary>
        static readonly float[] O = new float[16], Q = new float[16];
        const int MaxPts = 16;
        /// <summary>
        /// One point array per branch, allocated on the first Shape and reused afterwards.
        /// </summary>
        Vector3[][] buf;

        public void Fire(Vector3 from, Vector3 to, float coreWidth, float glowWidth,
                         int variant, int forkCount, int kinkCount, float lifetime, float glowAlpha = 0.55f)
        {
            bool mb = variant == 2;
            if (mb != matBlack)
            {
                matBlack = mb;
                foreach (var k in br)
                {
                    // In black mode the core renderer draws the hollow rim and the dark renderer
                    // the BlackCore material.
                    k.c.sharedMaterial = mb ? SasukeArcs.Rim : SasukeArcs.Core;
                    k.d.sharedMaterial = mb ? SasukeArcs.BlackCore : SasukeArcs.DarkCore;
                }
            }
            on = true;
            a = from; b = to;
            coreW = coreWidth; glowW = glowWidth; glowA = glowAlpha;
            glowC = SasukeArcs.GlowColor(variant); coreC = SasukeArcs.CoreColor(variant);
            black = variant == 2;
            forks = Mathf.Clamp(forkCount, 0, br.Length - 1);
            kinks = kinkCount;
            // A nextShape of 0 makes the first Tick build a shape at once.
            born = Time.time; life = lifetime; nextShape = 0f;
        }

        // Retarget the endpoint mid-flight. Only the points move, the clock and the shape keep
        // flickering.
        public void Retarget(Vector3 to) { b = to; }

        public void Tick()
        {
            if (!on) return;
            // For a lifetime of 0.5 s, 0.25 s after Fire, p = 0.5; the 0.01 floor keeps a zero
            // lifetime from dividing by zero.
            float p = (Time.time - born) / Mathf.Max(0.01f, life);
            if (p >= 1f) { Off(); return; }
            if (Time.time >= nextShape)
            {
                // Reshape every 30-60 ms.
                nextShape = Time.time + UnityEngine.Random.Range(0.03f, 0.06f);
                Shape();
            }

            // Plateau then a fast collapse (it is discharge, not breath), per-frame flicker
            float pulse = (p < 0.55f ? 1f : 1f - (p - 0.55f) / 0.45f) * UnityEngine.Random.Range(0.8f, 1f);
            for (int i = 0; i < br.Length; i++)
            {
                // Set enables and disables glow and core together, so checking glow and dark
                // covers every drawn branch.
                if (!br[i].g.enabled && !br[i].d.enabled) continue;
                // Forks are drawn at 55% of the main bolt's width.
                float wMul = i == 0 ? 1f : 0.55f;
                // In black mode the glow keeps only 12% of its alpha, so the rim and dark core
                // dominate.
                if (br[i].g.enabled) Paint(br[i].g, glowW * wMul, new Color(glowC.r, glowC.g, glowC.b, glowA * pulse * (black ? 0.12f : 1f)));
                if (black)
                {
                    // Bright RIM silhouette + near-black HOT CORE
                    if (br[i].c.enabled)
                        Paint(br[i].c, coreW * wMul * 3.1f, new Color(0.75f, 0.72f, 0.85f, 0.45f * pulse));
                    // Pulse * 1.3 keeps the dark core at full width until pulse falls below about
                    // 0.77, then it thins with the fade.
                    Paint(br[i].d, coreW * wMul * 2.5f * Mathf.Clamp01(pulse * 1.3f), new Color(0.07f, 0.02f, 0.1f, 1f));
                }
                else Paint(br[i].c, coreW * wMul, new Color(coreC.r, coreC.g, coreC.b, pulse));
            }
        }

        static void Paint(LineRenderer l, float w, Color c)
        {
            l.startWidth = w;
            l.endWidth = w * 0.22f; // taper: root thick, tip thin
            l.startColor = c;
            // The tip keeps 60% of the root's alpha.
            l.endColor = new Color(c.r, c.g, c.b, c.a * 0.6f);
        }

        static void Put(LineRenderer l, Vector3[] p, int n)
        {
            l.positionCount = n;
            for (int i = 0; i < n; i++) l.SetPosition(i, p[i]);
        }

        void Shape()
        {
            if (buf == null)
            {
                buf = new Vector3[br.Length][];
                for (int i = 0; i < br.Length; i++) buf[i] = new Vector3[MaxPts];
            }
            // A random phi turns the kink plane around the bolt axis on every reshape.
            int n = Jagged(a, b, kinks, UnityEngine.Random.Range(0f, 6.28f), buf[0]);
            Set(0, buf[0], n, true);

            // One or two forks, 85% of the time.
            int forking = forks < 1 ? 0 : UnityEngine.Random.value < 0.85f ? UnityEngine.Random.Range(1, Mathf.Min(2, forks) + 1) : 0;
            for (int i = 1; i < br.Length; i++)
            {
                if (i > forking) { Set(i, null, 0, false); continue; }
                // The integer range excludes n - 2, so forks start at interior points 1 to n - 3;
                // n is at least 4, so the range is never empty.
                int il = UnityEngine.Random.Range(1, n - 2);
                Vector3 t = buf[0][il];
                Vector3 d = b - a;
                // Each fork is 20% to 42% of the bolt's span, tilted 20 to 40 degrees from its
                // axis about a random perpendicular.
                float len = d.magnitude * UnityEngine.Random.Range(0.2f, 0.42f);
                Vector3 perp = Vector3.Cross(d, UnityEngine.Random.onUnitSphere).normalized;
                Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(20f, 40f) * (UnityEngine.Random.value < 0.5f ? 1 : -1), perp) * d.normalized;
                int m = Jagged(t, t + dir * len, Mathf.Max(4, kinks / 2), UnityEngine.Random.Range(0f, 6.28f), buf[i]);
                Set(i, buf[i], m, true);
            }
        }

        void Set(int i, Vector3[] p, int n, bool use)
        {
            var k = br[i];
            // A darkOnly black arc draws only its dark core.
            bool gl = use && !(black && darkOnly);
            k.g.enabled = gl;
            k.c.enabled = gl;
            k.d.enabled = use && black;
            if (!use) return;

            if (gl) { Put(k.g, p, n); Put(k.c, p, n); }
            if (k.d.enabled) Put(k.d, p, n);
        }

        static int Jagged(Vector3 a, Vector3 b, int n, float phi, Vector3[] p)
        {
            // N becomes a point count of kinks + 1, clamped to 4..16; for example, 6 kinks give 7
            // points.
            n = Mathf.Clamp(n + 1, 4, MaxPts);
            Vector3 d = b - a;
            float L = d.magnitude;
            // A near-zero span falls back to up as the axis, and anyU avoids crossing the axis
            // with a nearly parallel vector.
            Vector3 f = L > 1e-4f ? d / L : Vector3.up, anyU = Mathf.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right,
                    U = Vector3.Cross(f, anyU).normalized, V = Vector3.Cross(f, U);
            float step = L / (n - 1);
            var o = O; var q = Q;
            o[0] = 0f; q[0] = 0f;
            float s = UnityEngine.Random.value < 0.5f ? 1 : -1;
            for (int k = 1; k < n; k++)
            {
                // The sign flips 75% of the time, and each step climbs tan(15 to 50 degrees) times
                // the step length, clamped to within 20% of the span.
                if (UnityEngine.Random.value < 0.75f) s = -s;
                float ang = UnityEngine.Random.Range(15f, 50f) * Mathf.Deg2Rad;
                o[k] = o[k - 1] + s * Mathf.Tan(ang) * step;
                o[k] = Mathf.Clamp(o[k], -0.2f * L, 0.2f * L);
                // A smaller random walk along the second axis gives the bolt some depth.
                q[k] = q[k - 1] + UnityEngine.Random.Range(-0.25f, 0.25f) * step;
            }
            for (int k = 0; k < n; k++)
            {
                float sp = (float)k / (n - 1);
                // Removing o[n-1] * sp linearly cancels the drift, so both offsets are zero at the
                // ends and the points land exactly on a and b.
                float ox = o[k] - o[n - 1] * sp, oy = q[k] - q[n - 1] * sp;
                // The U/V frame is rotated by phi before the two offsets are applied.
                p[k] = a + d * sp + (U * Mathf.Cos(phi) + V * Mathf.Sin(phi)) * ox + (V * Mathf.Cos(phi) - U * Mathf.Sin(phi)) * oy;
            }
            return n;
        }
    }
}
