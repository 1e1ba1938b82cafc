/*
 * Simulates coat sway as Verlet-style two-link chains found by bone name under this object, then
 * turns the coat bones each LateUpdate so their tails point at the simulated positions. Start
 * finds the pelvis, up to six coat chains and the leg capsules, and Prime seeds the positions from
 * the animated pose. Each frame, LateUpdate carries the tails along with pelvis motion, runs fixed
 * 1/90 s steps from an accumulator, and then Apply writes the rotations. Inside Step, Cone and
 * Collide constrain every tail. Nothing runs unless Start found a pelvis and at least one chain,
 * and re-enabling or a large jump re-primes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // Secondary motion for the coat: small inertial / pendulum simulation on
    // every chain link, so the coat resists vertical body movement downward and
    // trails and flutters horizontally, then settles. Runs in LateUpdate after
    // the animator, so the physics rotation is applied on top of the mecanim
    // pose and is never overwritten by it. Source-of-truth coat bones stay
    // animation-driven, but their child tails and collider capsules move with
    // the bend because the simulation writes back direction only, not hard
    // world-angle constraints.
    public class KingCoatPhysics : MonoBehaviour
    {
        public float stiffness = 0.05f;   // rest pull (fraction applied per step)
        public float damping = 0.09f;     // velocity kept out per step
        public float inertia = 0.45f;     // fraction of body motion fed into the chains
        public float gravity = 6f;        // downward bias (m/s^2 scale)
        public float flutter = 0.9f;      // horizontal flutter amount
        public float maxAngle = 70f;      // max degrees a bone can leave its animated pose

        /// <summary>
        /// One coat strand of two bones. p is this step's simulated tail and q is last step's tail,
        /// so p - q is the implied velocity. phase offsets the flutter sine waves.
        /// </summary>
        private class Chain
        {
            public Transform b1, b2;
            public Vector3 tail1Local, tail2Local;
            public Vector3 p1, p2, q1, q2;   // current + previous tail positions
            public float len1, len2, phase, side;
            public bool front;
        }

        /// <summary>
        /// A leg segment from a to b with a fixed radius; the endpoint positions are read live in
        /// Collide, so the capsule follows the animated legs.
        /// </summary>
        private class Capsule
        {
            public Transform a, b;
            public float radius;
        }

        private readonly List<Chain> chains = new List<Chain>();
        private readonly List<Capsule> legs = new List<Capsule>();
        private Transform pelvis;
        private Vector3 lastRoot, smoothVel;
        private float acc;
        private bool ready, primed;

        /// <summary>
        /// Stiffness, damping and drift are applied per step rather than per second, so a fixed
        /// step keeps the coat's behaviour the same at any frame rate.
        /// </summary>
        private const float STEP = 1f / 90f;

        private void Start()
        {
            pelvis = Find(transform, "pelvis");

            // Each suffix builds names such as "coat.F.l.1" and "coat.F.l.2"; a pair with either
            // bone missing is skipped.
            string[] names = { "F.l", "F.r", "S.l", "S.r", "B.l", "B.r" };
            foreach (string n in names)
            {
                Transform b1 = Find(transform, "coat." + n + ".1");
                Transform b2 = Find(transform, "coat." + n + ".2");
                if (!b1 || !b2) { continue; }
                Chain c = new Chain { b1 = b1, b2 = b2 };
                // Link 1's tail in b1's space is where b2 sits.
                c.tail1Local = b2.localPosition;
                c.tail2Local = Quaternion.Inverse(b2.localRotation) * b2.localPosition * 1.03f;
                c.phase = Random.value * 10f;       // desync the flutter per coat
                c.side = n.EndsWith("l") ? 1f : -1f;
                c.front = n.StartsWith("F");
                chains.Add(c);
            }

            // Legs only (no quiver capsules): swept by the spring coat links.
            string[] sides = { "l", "r" };
            foreach (string s in sides)
            {
                Transform thigh = Find(transform, "thigh." + s);
                Transform calf = Find(transform, "calf." + s);
                Transform foot = Find(transform, "foot." + s);
                if (thigh && calf)
                {
                    // The radius is 30% of the thigh-to-calf distance measured once at Start; for
                    // example, a 0.5 m thigh gives a 0.15 m capsule.
                    legs.Add(new Capsule { a = thigh, b = calf, radius = 0.30f * Vector3.Distance(thigh.position, calf.position) });
                }
                if (calf && foot)
                {
                    legs.Add(new Capsule { a = calf, b = foot, radius = 0.22f * Vector3.Distance(calf.position, foot.position) });
                }
            }

            // Without a pelvis or any chain, LateUpdate returns at once and the bones keep their
            // animated pose.
            ready = chains.Count > 0 && pelvis;
        }

        /// <summary>
        /// Depth-first search by exact name that checks t itself first and returns the first match,
        /// or null if nothing matches.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) { return t; }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Find(t.GetChild(i), name);
                if (f) { return f; }
            }
            return null;
        }

        /// <summary>
        /// Sets current and previous tails to the animated tails so every chain starts with zero
        /// velocity. It fixes the link lengths from the current pose and resets lastRoot so the
        /// next frame's dp holds only real motion.
        /// </summary>
        private void Prime()
        {
            foreach (Chain c in chains)
            {
                c.p1 = c.q1 = c.b1.TransformPoint(c.tail1Local);
                c.p2 = c.q2 = c.b2.TransformPoint(c.tail2Local);
                c.len1 = Vector3.Distance(c.b1.position, c.p1);
                c.len2 = Vector3.Distance(c.b2.position, c.p2);
            }
            lastRoot = pelvis.position;
            smoothVel = Vector3.zero;
            primed = true;
        }

        private void OnEnable()
        {
            // Forces a re-prime on the next LateUpdate, so positions left over from before the
            // disable don't snap the coat.
            primed = false;
        }

        private void LateUpdate()
        {
            if (!ready) { return; }

            float dt = Time.deltaTime;
            // A zero delta, such as when paused, also re-primes, which clears all chain
            // velocities.
            if (!primed || dt <= 0f) { Prime(); return; }

            // Root motion this frame; world-space tails must be carried along
            // or the coat trails behind the body through every move.
            Vector3 pos = pelvis.position;
            Vector3 dp = pos - lastRoot;
            lastRoot = pos;
            // A squared move above 9 means the pelvis moved more than 3 m in one frame; this is
            // handled as a jump by re-priming rather than dragging the coat across the gap.
            if (dp.sqrMagnitude > 9f) { Prime(); return; }
            // Exponential smoothing at rate 6 per second: at dt = 1/60 the blend factor is 1 -
            // e^-0.1 ≈ 0.095. Step uses the result only for flutter strength.
            smoothVel = Vector3.Lerp(smoothVel, dp / Mathf.Max(dt, 0.0001f), 1f - Mathf.Exp(-dt * 6f));

            // With inertia 0.45, a 10 cm rise carries the tails 5.5 cm and leaves 4.5 cm of lag
            // for stiffness and the cone to recover. Shifting q by the same amount keeps this
            // carry from turning into velocity.
            Vector3 shift = dp * (1f - inertia);
            foreach (Chain c in chains)
            {
                c.p1 += shift; c.q1 += shift;
                c.p2 += shift; c.q2 += shift;
            }

            // Capping the accumulator at four steps (about 44 ms) means a long frame runs at most
            // four steps and drops the rest.
            acc = Mathf.Min(acc + dt, STEP * 4f);
            // Gravity and flutter scale with the model's vertical scale.
            float scale = transform.lossyScale.y;

            while (acc >= STEP)
            {
                acc -= STEP;
                Step(scale);
            }

            // Apply runs even on frames with no step, because the animator has reset the bone
            // rotations this frame.
            Apply();
        }

        private void Step(float scale)
        {
            // Verlet adds acceleration times step squared as displacement: 6 × (1/90)² ≈ 0.00074 m
            // per step at scale 1.
            Vector3 grav = Vector3.down * gravity * scale * STEP * STEP;
            Vector3 horiz = new Vector3(smoothVel.x, 0f, smoothVel.z);
            float speed = horiz.magnitude;
            Vector3 lateral = transform.right;
            float time = Time.time;

            foreach (Chain c in chains)
            {
                Vector3 head = c.b1.position;
                Vector3 animTail = c.b1.TransformPoint(c.tail1Local);
                Vector3 animTail2 = c.b2.TransformPoint(c.tail2Local);

                // The speed factor caps at 1.2, reached at 9.6 m/s. At 4 m/s it is 0.5, so
                // flutterAmt = 0.9 × 0.5 × 30 / 8100 ≈ 0.0017 m.
                float flutterAmt = flutter * Mathf.Min(speed / 8f, 1.2f) * scale * STEP * STEP * 30f;
                Vector3 drift = (lateral * Mathf.Sin(time * 9f + c.phase) * 0.6f
                                 + Vector3.up * Mathf.Sin(time * 13f + c.phase * 1.7f) * 0.4f) * flutterAmt;

                // link 1 is constrained to swing cone from its own animation pose.
                Vector3 v1 = (c.p1 - c.q1) * (1f - damping);
                c.q1 = c.p1;
                c.p1 += v1 + grav + drift * 0.5f;
                // At 0.05, each step closes 5% of the gap to the animated tail.
                c.p1 += (animTail - c.p1) * stiffness; // back toward the animated pose
                c.p1 = Cone(head, animTail, c.p1, c.len1);
                c.p1 = Collide(c.p1);
                // Renormalizing last restores the exact link length after the cone and collision
                // pushes.
                c.p1 = head + (c.p1 - head).normalized * c.len1;

                // link 2 follows link 1 but, after writing back, is constrained
                // back to its own bone's animated direction (cone around link
                // 1's head = link 2's head). This keeps adjacent links together.
                Vector3 v2 = (c.p2 - c.q2) * (1f - damping);
                // Link 2's animated offset is laid from the simulated link-1 tail, so link 2's
                // rest target swings with link 1.
                Vector3 anchor2 = c.p1 + (animTail2 - animTail);
                c.q2 = c.p2;
                c.p2 += v2 + grav + drift;
                // The pull here is weaker and the drift is full strength (link 1 takes half), so
                // the lower link swings more.
                c.p2 += (anchor2 - c.p2) * stiffness * 0.8f;
                c.p2 = Cone(c.p1, anchor2, c.p2, c.len2);
                c.p2 = Collide(c.p2);
                c.p2 = c.p1 + (c.p2 - c.p1).normalized * c.len2;
            }
        }

        // Constrain the current tip to within maxAngle of the animated tip,
        // measured around the bone head, at a fixed length.
        private Vector3 Cone(Vector3 head, Vector3 animTail, Vector3 p, float len)
        {
            Vector3 refDir = animTail - head;
            Vector3 dir = p - head;
            // A tip sitting on the head has no direction, so the animated tail is returned as is.
            if (dir.sqrMagnitude < 1e-8f) { return animTail; }
            float ang = Vector3.Angle(refDir, dir);
            if (ang <= maxAngle) { return p; }
            // Slerp by maxAngle / ang lands exactly on the cone edge; for example, with ang 100
            // and maxAngle 70, t = 0.7 gives 70° from the reference.
            return head + Vector3.Slerp(refDir.normalized, dir.normalized, maxAngle / ang) * len;
        }

        // Push a tail out of any leg capsule it has entered.
        private Vector3 Collide(Vector3 p)
        {
            for (int i = 0; i < legs.Count; i++)
            {
                Capsule cap = legs[i];
                Vector3 p0 = cap.a.position;
                Vector3 seg = cap.b.position - p0;
                // h is the projection onto the segment clamped to 0..1, so the ends act as round
                // caps. The Max guards a zero-length segment.
                float h = Mathf.Clamp01(Vector3.Dot(p - p0, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
                Vector3 closest = p0 + seg * h;
                Vector3 delta = p - closest;
                float dist = delta.magnitude;
                // A point within 1e-5 of the axis has no push direction and is left inside.
                // Capsules are tested in order, so a later push can move a point back into an
                // earlier capsule.
                if (dist < cap.radius && dist > 1e-5f)
                {
                    p = closest + (delta / dist) * cap.radius;
                }
            }
            return p;
        }

        private void Apply()
        {
            foreach (Chain c in chains)
            {
                Vector3 h = c.b1.position;
                Vector3 a = c.b1.TransformPoint(c.tail1Local);
                // The world-space correction is premultiplied so the bone turns about its head.
                // b2's head and animated tail are read after b1 has rotated, so link 2's
                // correction is measured from where link 1 left it.
                c.b1.rotation = Quaternion.FromToRotation(a - h, c.p1 - h) * c.b1.rotation;

                Vector3 h2 = c.b2.position;
                Vector3 a2 = c.b2.TransformPoint(c.tail2Local);
                c.b2.rotation = Quaternion.FromToRotation(a2 - h2, c.p2 - h2) * c.b2.rotation;
            }
        }
    }
}
