/*
 * Makes each pant bone swing after the animation is applied. A Verlet point stands for the tip of
 * each pant bone. Every fixed step it keeps its momentum, sags under gravity and is pulled back
 * toward the tip position the current animation pose gives the bone. The result is then clamped in
 * length and angle. The bone is finally rotated so its rest tip direction points at the simulated
 * tip. A leg whose bones are missing is skipped, and the component does nothing if both are
 * missing.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // Swinging pant legs. Each pant bone's tip is a Verlet point pulled back toward its
    // animated rest position; the bone rotation is only how it is applied.
    public class KingPantsPhysics : MonoBehaviour
    {
        public float stiffness = 0.11f;  // fraction of the offset removed per step
        public float damping = 0.16f;    // fraction of last step's travel that is lost
        public float gravity = 2.5f;
        public float maxAngle = 24f;     // degrees off rest

        private class Leg
        {
            public Transform bone;
            public Transform foot;
            public Quaternion rest;
            public Vector3 dirLocal;
            public float len;
            public Vector3 p;
            public Vector3 q;
        }
        private readonly Leg[] legs = new Leg[2];
        private float acc;
        private bool ready, primed;
        private const float STEP = 1f / 90f;

        private void Start()
        {
            string[] sides = { "l", "r" };
            for (int i = 0; i < 2; i++)
            {
                string s = sides[i];
                // Depth-first name search, so the first matching bone anywhere under this object
                // is used.
                Transform bone = Find(transform, "pant." + s);
                Transform calf = Find(transform, "calf." + s);
                Transform foot = Find(transform, "foot." + s);
                if (!bone || !calf || !foot) continue;
                Vector3 v = foot.position - calf.position;
                // The tip is modelled at 0.8 times the calf-to-foot distance, along that direction
                // stored in the pant bone's local space so it follows the animated pose.
                legs[i] = new Leg
                {
                    bone = bone,
                    foot = foot,
                    rest = bone.localRotation,
                    dirLocal = bone.InverseTransformDirection(v.normalized),
                    len = v.magnitude * 0.8f,
                };
            }
            ready = legs[0] != null || legs[1] != null;
        }

        private void LateUpdate()
        {
            if (!ready) return;
            // The frame time is capped at 0.1 s so a hitch does not build up a large backlog of
            // steps.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // Reset to the rest rotation first so the step never reads its own output back.
            foreach (Leg leg in legs) if (leg != null) leg.bone.localRotation = leg.rest;

            if (!primed) // first frame: start at rest
            {
                // Both points start on the tip with no velocity, so the first step does not throw
                // the legs.
                foreach (Leg leg in legs) if (leg != null) leg.q = leg.p = Tip(leg);
                primed = true;
            }

            acc += dt;
            int n = 0;
            // Fixed 1/90 s steps keep the motion the same at any frame rate. At most 8 steps run
            // per frame, and any remaining time carries over in acc.
            while (acc >= STEP && n < 8)
            {
                acc -= STEP; n++;
                foreach (Leg leg in legs)
                {
                    if (leg == null) continue;
                    Vector3 goal = Tip(leg);
                    Vector3 d = leg.p - goal;
                    // A tip more than 2 units from its goal snaps there, so a teleported body does
                    // not whip the pants.
                    if (d.sqrMagnitude > 4f) { leg.q = leg.p = goal; continue; } // teleport, not an impulse
                    Vector3 vel = (leg.p - leg.q) * (1f - damping);
                    leg.q = leg.p;
                    // Gravity enters as 2.5 × STEP², the Verlet form of a constant acceleration.
                    leg.p += vel + Vector3.down * gravity * STEP * STEP + (goal - leg.p) * stiffness;
                    // keep the tip at bone length and within maxAngle of rest
                    Vector3 bonePos = leg.bone.position;
                    Vector3 want = (goal - bonePos).normalized, have = (leg.p - bonePos).normalized;
                    float ang = Vector3.Angle(want, have);
                    // Example: at 36° off rest, Slerp by 24/36 ≈ 0.67 brings the direction back to
                    // exactly 24°.
                    if (ang > maxAngle) have = Vector3.Slerp(want, have, maxAngle / ang);
                    leg.p = bonePos + have * leg.len;
                }
            }

            foreach (Leg leg in legs)
            {
                if (leg == null) continue;
                Vector3 bonePos = leg.bone.position;
                Vector3 from = leg.bone.TransformDirection(leg.dirLocal);
                Vector3 to = leg.p - bonePos;
                // The rotation is applied in world space on top of the reset rest pose. A tip on
                // the bone itself would give a zero direction, so that case is skipped.
                if (to.sqrMagnitude > 1e-6f) leg.bone.rotation = Quaternion.FromToRotation(from, to) * leg.bone.rotation;
            }
        }

        private static Vector3 Tip(Leg g)
        {
            return g.bone.position + g.bone.TransformDirection(g.dirLocal) * g.len;
        }

        private static Transform Find(Transform t, string n)
        {
            if (t.name == n) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Find(t.GetChild(i), n);
                if (f) return f;
            }
            return null;
        }
    }
}
