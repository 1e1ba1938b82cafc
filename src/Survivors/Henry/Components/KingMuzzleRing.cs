/*
 * Draws a 28-point looping LineRenderer circle facing the aim direction at a muzzle, or at a fixed
 * point. Burst and At make rings that grow with an ease-out and fade to transparent over their
 * lifetime, then destroy themselves. Held makes a ring with no lifetime whose radius, colour and
 * width follow the public charge field, with a shimmer. All three go through Make, and Update
 * repositions the ring and rebuilds its points every frame.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Henry.Components
{
    // Radial ring at a muzzle: either a one-shot burst that grows and fades, or a held
    // ring whose size and colour follow a charge value set by its driver.
    public class KingMuzzleRing : MonoBehaviour
    {
        private const int SEGMENTS = 28;

        private LineRenderer line;
        private float age, life, r0, r1, width;
        private Color c0, c1;
        private bool held;
        private Transform muzzle;
        private float forward;
        private InputBankTest aim;
        public float charge; // driver-set while held

        public static KingMuzzleRing Burst(Transform muzzle, InputBankTest aim, float delay,
            float forward, float r0, float r1, float life, Color color)
        {
            KingMuzzleRing ring = Make(muzzle, aim, forward);
            // The ring sits at negative age for the delay; Update returns before enabling the
            // line, so nothing draws until age reaches 0.
            ring.age = -delay; // holds invisible until its frame
            ring.life = life; ring.r0 = r0; ring.r1 = r1; ring.c0 = color;
            // The end colour is the same hue at zero alpha, so the ring fades out rather than
            // changing colour.
            ring.c1 = new Color(color.r, color.g, color.b, 0f);
            ring.width = 0.035f;
            return ring;
        }

        // Free-standing burst at a world position.
        public static KingMuzzleRing At(Vector3 pos, Vector3 dir, float r0, float r1, float life, Color color, float width)
        {
            KingMuzzleRing ring = Make(null, null, 0f);
            // LookRotation needs a non-zero direction, so a near-zero dir falls back to world
            // forward.
            ring.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir : Vector3.forward));
            ring.life = life; ring.r0 = r0; ring.r1 = r1; ring.width = width;
            ring.c0 = color; ring.c1 = new Color(color.r, color.g, color.b, 0f);
            return ring;
        }

        public static KingMuzzleRing Held(Transform muzzle, InputBankTest aim)
        {
            KingMuzzleRing ring = Make(muzzle, aim, 0.05f);
            ring.held = true;
            ring.r0 = 0.08f; ring.r1 = 0.32f;
            ring.width = 0.03f;
            ring.c0 = new Color(1f, 0.78f, 0.15f, 0.90f);
            ring.c1 = new Color(1f, 0.98f, 0.85f, 1.00f);
            return ring;
        }

        private static KingMuzzleRing Make(Transform muzzle, InputBankTest aim, float forward)
        {
            GameObject go = new GameObject("KingMuzzleRing");
            KingMuzzleRing ring = go.AddComponent<KingMuzzleRing>();
            ring.muzzle = muzzle; ring.aim = aim; ring.forward = forward;
            // The ring is placed on the muzzle before the renderer exists. For At rings the muzzle
            // is null, Follow does nothing, and the position set afterwards is kept.
            ring.Follow();

            ring.line = go.AddComponent<LineRenderer>();
            // Points are local, so moving and rotating the transform carries the whole circle
            // along the aim.
            ring.line.useWorldSpace = false;
            ring.line.loop = true;
            ring.line.positionCount = SEGMENTS;
            ring.line.sharedMaterial = KingAssets.ringMaterial;
            ring.line.shadowCastingMode = ShadowCastingMode.Off;
            ring.line.receiveShadows = false;
            ring.line.enabled = false; // not over world zero until Update moves it on-muzzle
            return ring;
        }

        private void Follow()
        {
            if (!muzzle) return;
            Vector3 dir = aim ? aim.aimDirection : muzzle.forward;
            transform.SetPositionAndRotation(muzzle.position + dir * forward,
                Quaternion.LookRotation(dir));
        }

        private void Update()
        {
            // A held ring goes as soon as its muzzle is gone.
            if (!muzzle && held) { Destroy(gameObject); return; }
            Follow();
            age += Time.deltaTime;
            if (age < 0f) return;

            float r, w = width;
            Color c;
            if (held)
            {
                // shimmer: the charge build should not read as a clean expanding circle
                float ripple = 1f + 0.08f * Mathf.Sin(age * 60f) * Mathf.Sin(age * 23f);
                // Mathf.Lerp clamps its factor, so a charge outside 0 to 1 behaves like the
                // nearest end. At full charge the width is 0.03 × 2.2 = 0.066.
                r = Mathf.Lerp(r0, r1, charge) * ripple;
                c = Color.Lerp(c0, c1, charge);
                w = Mathf.Lerp(width, width * 2.2f, charge);
            }
            else
            {
                float k = age / life;
                if (k >= 1f) { Destroy(gameObject); return; }
                // Example: halfway through the life (k = 0.5), grow is 1 − 0.25 = 0.75, so three
                // quarters of the growth happens in the first half.
                float grow = 1f - (1f - k) * (1f - k); // ease out: punchy pop, slow settle
                r = Mathf.Lerp(r0, r1, grow);
                c = Color.Lerp(c0, c1, k);
            }

            line.enabled = true;
            line.startWidth = line.endWidth = w;
            line.startColor = line.endColor = c;
            for (int i = 0; i < SEGMENTS; i++)
            {
                // The points lie on a unit circle in the local XY plane, perpendicular to the
                // facing direction; loop closes the last point back to the first.
                float ang = i * Mathf.PI * 2f / SEGMENTS;
                // Held rings add a seven-lobed wobble of ±6% that travels around the circle over
                // time.
                float w2 = held ? 1f + 0.06f * Mathf.Sin(ang * 7f + age * 40f) : 1f;
                line.SetPosition(i, new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * r * w2);
            }
        }
    }
}
