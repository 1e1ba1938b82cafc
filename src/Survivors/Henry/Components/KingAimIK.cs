/*
 * Bends the right upper arm and hand on top of the animated pose so the muzzle points where the
 * aim ray lands. For attaches one instance to the model and finds the bones once. Hold sets a
 * deadline and the tracking mode, and LateUpdate blends the stored corrections in by a weight that
 * follows that deadline.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // Arm-extension visuals for the right arm.
    // Runs in LateUpdate on the king's model, blended by weight and holds:
    //   track on  - upper arm and hand turn so the gun follows the camera
    //   track off - the arm keeps the correction it was last set at, so it stays
    //               extended while the camera keeps panning
    // Holds are refreshed by the callers driving the extension.
    public class KingAimIK : MonoBehaviour
    {
        private Transform model, upper, hand, muzzle;
        private InputBankTest bank;
        private float weight, holdUntil;
        private bool hasCorr;
        private bool track = true;
        private Quaternion corrU = Quaternion.identity, corrH = Quaternion.identity;

        public static KingAimIK For(CharacterBody body)
        {
            // Returns null without a model. Otherwise it reuses the component already on the
            // model, so every caller shares one instance and its state.
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return null;
            var model = body.modelLocator.modelTransform;
            var ik = model.GetComponent<KingAimIK>();
            if (!ik)
            {
                ik = model.gameObject.AddComponent<KingAimIK>();
                ik.model = model;
                ik.bank = body.inputBank;
                ik.upper = FindDeep(model, "upper_arm.r");
                ik.hand = FindDeep(model, "hand.r");
                var cl = model.GetComponent<ChildLocator>();
                ik.muzzle = cl ? cl.FindChild("Muzzle") : null;
            }
            return ik;
        }

        public void Hold(bool trackNow, float time = 0.2f)
        {
            holdUntil = Time.time + time;
            track = trackNow;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if ((bool)f) return f;
            }
            return null;
        }

        private Vector3 AimPoint()
        {
            var ray = bank.GetAimRay();
            float dist = 60f;
            if (Physics.Raycast(ray, out var hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                dist = hit.distance;
            // Aims at the first world hit within 200 units, or 60 units out when nothing is hit,
            // and never closer than 5 units along the ray.
            return ray.GetPoint(Mathf.Max(dist, 5f));
        }

        private void LateUpdate()
        {
            float target = Time.time < holdUntil ? 1f : 0f;
            // Weight rises at 12 per second, reaching 1 in about 0.08 s, and falls at 6 per
            // second, fading in about 0.17 s.
            weight = Mathf.MoveTowards(weight, target, Time.deltaTime * (target > weight ? 12f : 6f));
            // Clearing hasCorr at zero weight makes the next activation compute fresh corrections
            // and apply them at once instead of smoothing from stale ones.
            if (weight <= 0f) { hasCorr = false; return; }
            if (!upper || !hand || !muzzle || !bank || !model) return;

            Quaternion mr = model.rotation;
            Quaternion mInv = Quaternion.Inverse(mr);
            Vector3 target2 = AimPoint();
            bool active = track || !hasCorr;
            // At 60 fps each frame moves about 34% of the way to the new correction, and the rate
            // holds at any frame rate.
            float s = hasCorr ? 1f - Mathf.Exp(-Time.deltaTime * 25f) : 1f;

            // upper arm aims along the muzzle; hand aims along the gun's own forward so rotated
            // arm poses do not cook the wrist. Applied as a weighted slerp onto the animated rotation.
            if (active)
            {
                Quaternion raw = Quaternion.FromToRotation(muzzle.position - upper.position, target2 - upper.position);
                // Stored in model space, a correction turns with the body. It is turned back into
                // world space on use, weighted from identity and premultiplied onto the animated
                // rotation.
                corrU = Quaternion.Slerp(corrU, mInv * raw * mr, s);
            }
            upper.rotation = Quaternion.Slerp(Quaternion.identity, mr * corrU * mInv, weight) * upper.rotation;

            if (active)
            {
                // The hand is measured after the upper arm has moved, so it corrects only what the
                // arm left over.
                Quaternion raw = Quaternion.FromToRotation(muzzle.forward, target2 - muzzle.position);
                corrH = Quaternion.Slerp(corrH, mInv * raw * mr, s);
            }
            hand.rotation = Quaternion.Slerp(Quaternion.identity, mr * corrH * mInv, weight) * hand.rotation;

            hasCorr = true;
        }
    }
}
