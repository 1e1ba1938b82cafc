/*
 * Builds and animates a flame projectile's visuals every frame from the object's position and
 * forward axis. Start creates one shared property block, the two tail lines, the three head plates
 * and 18 puff plates. It also seeds each puff's ring direction, cycle phase, roll and sprite row.
 * LateUpdate then places and tints all of them against the main camera, painting each one through
 * the single reused block. OnDestroy detaches the child particle emitters so they outlive the
 * head.
 */
using UnityEngine;

namespace EvriNia
{
    // Flame head: camera-facing glow, flame body and hot core plates, plus 18 puffs
    // that stream back along the travel axis, and a LineRenderer tail behind the head.
    public sealed class SasukeFireballHead : MonoBehaviour
    {
        /// <summary>
        /// Selects the alternate, redder colour set for every tail gradient, plate and puff tint;
        /// it is read each frame, so changing it at run time takes effect at once.
        /// </summary>
        public bool cml;
        /// <summary>
        /// Full head size in world units; it scales every plate, puff offset and tail width, and
        /// caps the tail at four times this value.
        /// </summary>
        public float diameter = 2.2f;

        private const int Puffs = 18;

        private MeshRenderer core, glow, outer;
        private readonly MeshRenderer[] puffs = new MeshRenderer[Puffs];
        /// <summary>
        /// Per-puff state filled once in Start and indexed 0..17: ring direction in the head's
        /// right/up plane, cycle offset, plate roll in degrees, sprite row, and the previous cycle
        /// position used to detect when a puff wraps around.
        /// </summary>
        private readonly Vector2[] dirs = new Vector2[Puffs];
        private readonly float[] phase = new float[Puffs], roll = new float[Puffs];
        private readonly int[] row = new int[Puffs];
        private readonly float[] _lastT = new float[Puffs];
        private LineRenderer tail, tailCore;
        private Vector3 spawn;   // position latched on the first frame; tail length grows from here
        private bool spawned;
        private MaterialPropertyBlock block;
        private float born;      // birth-pop: head inflates 0.35x→1x over the first ~0.1s

        private void Start()
        {
            SasukeFire01.Prepare();
            block = new MaterialPropertyBlock();
            born = Time.time;
            // Play the child emitters explicitly.
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) p.Play();
            // Flowing flame tail: a body line and a hot core line.
            tail = Tail("Flowing flame tail", SasukeFire01.StreakAlpha);
            tailCore = Tail("Hot tail core", SasukeFire01.StreakAdd);
            // Head composite, farthest first: glow → outer flame → hot core.
            glow = SasukeFire01.Billboard(transform, "Outer heat glow", SasukeFire01.Glow);
            outer = SasukeFire01.Billboard(transform, "Flame body", SasukeFire01.FireAlpha);
            core = SasukeFire01.Billboard(transform, "Hot core", SasukeFire01.FireAdd);
            for (int i = 0; i < Puffs; i++)
            {
                // Every third puff (0, 3, 6 …) gets the additive material and is later tinted at
                // 0.55 alpha instead of 0.95.
                puffs[i] = SasukeFire01.Billboard(transform, "Streaming flame", i % 3 == 0 ? SasukeFire01.FireAdd : SasukeFire01.FireAlpha);
                float a = i * 2.399963f;   // golden-angle spawn ring across the flame width
                // Ring radius varies per puff between 0.35 and 1: for i = 1, Repeat(0.618) is
                // 0.618, so the radius is 0.35 + 0.65 × 0.618 ≈ 0.75.
                dirs[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Mathf.Lerp(0.35f, 1f, Mathf.Repeat(i * 0.618f, 1f));
                phase[i] = Mathf.Repeat(i * 0.381966f, 1f);
                roll[i] = Random.Range(0f, 360f);
                row[i] = Random.Range(0, 8);
                _lastT[i] = phase[i];
            }
        }

        /// <summary>
        /// Creates a child object holding a nine-point world-space line that faces the camera;
        /// LateUpdate rewrites its points, widths and colours each frame.
        /// </summary>
        private LineRenderer Tail(string name, Material m)
        {
            GameObject o = new GameObject(name); o.transform.SetParent(transform, false);
            LineRenderer lr = o.AddComponent<LineRenderer>(); lr.sharedMaterial = m;
            lr.useWorldSpace = true; lr.positionCount = 9; lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch; lr.numCapVertices = 4;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
            return lr;
        }

        // Detach the child emitters so their live particles can finish on their own:
        // emission is stopped and each emitter is destroyed after 1.6s.
        private void OnDestroy()
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
            {
                if (!p) continue;
                p.transform.SetParent(null, true);
                p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                Object.Destroy(p.gameObject, 1.6f);
            }
        }

        /// <summary>
        /// Every renderer shares this one block, so all three properties are set before each apply;
        /// both _TintColor and _Color are written so either shader property receives the tint.
        /// </summary>
        private void Paint(Renderer r, Color c, Vector4 st)
        {
            block.SetColor("_TintColor", c);
            block.SetColor("_Color", c);
            block.SetVector("_MainTex_ST", st);
            r.SetPropertyBlock(block);
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (!cam) return;
            float age = Time.time - born;
            // Birth pop: inflate from 35% to full over the first ~0.1s so it visibly grows as it leaves.
            float bloom = Mathf.SmoothStep(0.35f, 1f, Mathf.Clamp01(age / 0.09f));
            float d = diameter * bloom;
            Quaternion faceCam = cam.transform.rotation;
            Vector3 fwd = transform.forward;          // head axis == travel dir

            // Breathing pulse on the body and core scale.
            float breathe = 1f + 0.035f * Mathf.Sin(Time.time * 17f) + 0.02f * Mathf.Sin(Time.time * 29f);

            // Fade-in of the head's alpha over the first ~0.13s.
            float fadeIn = Mathf.Clamp01(age / 0.13f);
            // Tail length grows with the distance travelled from the spawn position, capped at four diameters.
            if (!spawned) { spawned = true; spawn = transform.position; }
            // The extra half diameter gives a short tail at spawn: at full size it starts at 1.1
            // and reaches the 8.8 cap after 7.7 units of travel.
            float streak = Mathf.Min(diameter * 4f, (transform.position - spawn).magnitude + d * 0.5f);
            for (int i = 0; i < 9; i++)
            {
                float f = i / 8f;
                Vector3 p = transform.position - fwd * (streak * f + d * 0.1f);
                tail.SetPosition(i, p); tailCore.SetPosition(i, p);
            }
            tail.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.8f), new Keyframe(0.15f, 0.95f), new Keyframe(0.55f, 0.7f), new Keyframe(1f, 0.25f));
            tail.widthMultiplier = d;
            tailCore.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.45f), new Keyframe(0.3f, 0.3f), new Keyframe(0.7f, 0.05f), new Keyframe(1f, 0f));
            tailCore.widthMultiplier = d;
            // Flowing texture scrolls TOWARD the head.
            float scroll = Time.time * -1.6f;
            // Horizontal tiling follows the tail-to-head length ratio so the texture keeps its
            // proportions: an 8.8 tail on a 2.2 head repeats 1.4 times.
            block.SetVector("_MainTex_ST", new Vector4(streak / d * 0.35f, 1f, scroll, 0f));
            block.SetColor("_TintColor", Color.white); block.SetColor("_Color", Color.white);
            tail.SetPropertyBlock(block);
            block.SetVector("_MainTex_ST", new Vector4(streak / d * 0.35f, 1f, scroll * 1.3f, 0.37f));   // offset v so core separates from body
            tailCore.SetPropertyBlock(block);
            // The tail fades out when the flight axis points along the camera view.
            float axial = Mathf.Abs(Vector3.Dot(fwd, cam.transform.forward));
            // The tail is full up to |dot| 0.55 and gone from 0.92 on, about 23° from the view
            // direction.
            float streakMix = 1f - Mathf.SmoothStep(0.55f, 0.92f, axial);
            tail.enabled = streakMix > 0.02f; tailCore.enabled = streakMix > 0.02f;
            Gradient tg = new Gradient();
            // Both gradients start and end at zero alpha and scale their middle keys by streakMix,
            // so the tail fades at both ends and with the view angle.
            tg.SetKeys(cml
                ? new[] { new GradientColorKey(new Color(1f, 0.6f, 0.45f), 0f), new GradientColorKey(new Color(0.85f, 0.2f, 0.06f), 0.45f), new GradientColorKey(new Color(0.25f, 0.06f, 0.05f), 1f) }
                : new[] { new GradientColorKey(new Color(1f, 0.72f, 0.36f), 0f), new GradientColorKey(new Color(1f, 0.42f, 0.1f), 0.45f), new GradientColorKey(new Color(0.35f, 0.1f, 0.04f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f * streakMix, 0.1f), new GradientAlphaKey(0.6f * streakMix, 0.5f), new GradientAlphaKey(0f, 1f) });
            tail.colorGradient = tg;
            Gradient cg = new Gradient();
            cg.SetKeys(new[] { new GradientColorKey(cml ? new Color(1f, 0.45f, 0.25f) : new Color(1f, 0.8f, 0.5f), 0f), new GradientColorKey(cml ? new Color(1f, 0.3f, 0.1f) : new Color(1f, 0.5f, 0.18f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f * streakMix, 0.12f), new GradientAlphaKey(0f, 1f) });
            tailCore.colorGradient = cg;
            // Outer heat glow — cap-centered, loose.
            glow.transform.SetPositionAndRotation(transform.position, faceCam);
            glow.transform.localScale = Vector3.one * d * 2.2f;
            Paint(glow, cml ? new Color(1f, 0.25f, 0.08f, 0.14f * fadeIn) : new Color(1f, 0.42f, 0.1f, 0.14f * fadeIn), new Vector4(1f, 1f, 0, 0));
            // Flame body: one camera-facing plate with a random roll.
            float body = 1.12f;
            // Body and core use the row of puff 0 and puff 1, so their sprite rows change whenever
            // those puffs wrap.
            outer.transform.SetPositionAndRotation(transform.position, faceCam * Quaternion.Euler(0, 0, roll[0]));
            outer.transform.localScale = Vector3.one * d * body * breathe;
            Paint(outer, cml ? new Color(1.0f, 0.5f, 0.38f, 1f * fadeIn) : new Color(1.0f, 0.66f, 0.4f, 1f * fadeIn), SasukeFire01.Frame(1, row[0]));
            // Hot core: same face, smaller, slightly ahead, additive.
            core.transform.SetPositionAndRotation(transform.position + fwd * d * 0.08f, faceCam * Quaternion.Euler(0, 0, roll[1]));
            core.transform.localScale = Vector3.one * d * 0.35f * breathe;
            Paint(core, cml ? new Color(1.0f, 0.5f, 0.25f, 0.85f * fadeIn) : new Color(1.0f, 0.72f, 0.32f, 0.85f * fadeIn), SasukeFire01.Frame(1, row[1]));

            // Puffs spawn near the head and move backward (z from +0.3d to −2d), spreading out
            // to their golden-angle ring positions and fading at both ends of their cycle.
            // Rows are re-randomized per puff on each rebirth.
            for (int i = 0; i < Puffs; i++)
            {
                // q runs from 0 to 1 every 1/2.6 ≈ 0.38s, and the phase offset keeps each puff at
                // its own point in that cycle.
                float q = Mathf.Repeat(Time.time * 2.6f + phase[i], 1f);
                // A drop in q means the puff has wrapped and is reborn, so it takes a new row from
                // 0..7.
                if (q < _lastT[i]) row[i] = Random.Range(0, 8);
                _lastT[i] = q;
                // At q = 0 a puff sits 0.3d ahead of the centre; at q = 1 it is 2d behind.
                float along = Mathf.Lerp(0.3f, -2f, q) * d;
                // Radial distance from the axis: at q = 0, sin(0.55π) × 0.38 ≈ 0.375d; at q = 0.5
                // about 0.31d; at q = 1 only the 0.12d term remains.
                float spread = Mathf.Sin(Mathf.Lerp(0.55f, 1f, q) * Mathf.PI) * 0.38f * d + 0.12f * d * q;
                Vector3 pos = transform.position + fwd * along + (transform.right * dirs[i].x + transform.up * dirs[i].y) * spread;
                // The envelope rises to full by q = 0.15, holds until q = 0.65 and falls to zero
                // at q = 1; at q = 0.075 it is 0.5.
                float env = Mathf.Clamp01(q / 0.15f) * Mathf.Clamp01((1f - q) / 0.35f) * fadeIn;
                puffs[i].transform.SetPositionAndRotation(pos, faceCam * Quaternion.Euler(0, 0, roll[i]));
                puffs[i].transform.localScale = Vector3.one * d * Mathf.Lerp(0.7f, 0.5f, q);
                Color tint = (i % 3 == 0)
                    ? (cml ? new Color(1f, 0.4f, 0.25f, env * 0.55f) : new Color(1f, 0.6f, 0.3f, env * 0.55f))
                    : (cml ? new Color(1f, 0.5f, 0.42f, env * 0.95f) : new Color(1f, 0.7f, 0.48f, env * 0.95f));
                // Frame's first argument switches from 1 to 2 once the puff passes 55% of its
                // cycle.
                Paint(puffs[i], tint, SasukeFire01.Frame(q < 0.55f ? 1 : 2, row[i]));
            }
        }
    }
}
