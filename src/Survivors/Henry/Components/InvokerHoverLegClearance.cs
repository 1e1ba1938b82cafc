/*
 * Runs in LateUpdate at execution order 9993 and widens the animated leg pose sideways, measured
 * in the rig's modelSpace, so the thighs and feet keep a minimum lateral spacing. It acts during
 * hover-like base-layer states, or in selection display only while the rig is Selected. It
 * resolves six leg bones by name from the rig's current bone array and caches them until that
 * array reference changes. From the rig's boot support points it derives the required foot and
 * knee spacing, then rotates thigh and calf toward widened targets with AimAtLateralTarget. In
 * selection display it also moves the hips so the lowest support point returns to its height from
 * before the widening.
 */
using System;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    [DefaultExecutionOrder(9993)]
    public sealed class InvokerHoverLegClearance : MonoBehaviour
    {
        public InvokerOracleRig rig;
        public Animator animator;
        public bool selectionDisplay;
        /// <summary>
        /// Slot index is side*3+region: 0–2 hold the left thigh, calf and foot, 3–5 the right ones;
        /// any null slot makes ApplyPose skip the frame.
        /// </summary>
        private readonly Transform[] legs = new Transform[6];
        /// <summary>
        /// Holds the array the legs slots were resolved from; a different array reference forces a
        /// fresh name lookup.
        /// </summary>
        private Transform[] cachedBones;

        private void LateUpdate()
        {
            if (!animator || !animator.isActiveAndEnabled) return;
            // In selection display the animator state is ignored; the pose is applied only while
            // the rig is Selected.
            if (selectionDisplay)
            {
                if (rig && rig.Selected) ApplyPose();
                return;
            }
            // During a transition the destination state is also checked, so widening starts as
            // soon as a blend into a hover state begins.
            if (HoverState(animator.GetCurrentAnimatorStateInfo(0))
                || (animator.IsInTransition(0) && HoverState(animator.GetNextAnimatorStateInfo(0)))) ApplyPose();
        }

        private static bool HoverState(AnimatorStateInfo state)
        {
            return state.IsName("Body.Idle") || state.IsName("Body.IdleIn")
                || state.IsName("Body.RestIdle") || state.IsName("Body.RestIdleIn")
                || state.IsName("Body.Run") || state.IsName("Body.Sprint")
                || state.IsName("Body.Jump") || state.IsName("Body.AscendDescend");
        }

        public void ApplyPose()
        {
            if (!rig || !rig.skin || !rig.modelSpace) return;
            if (selectionDisplay && !rig.Selected) return;
            // Selected rigs use OracleBones, whose leg bones carry an "oracle_" name prefix, while
            // others use defaultBones with unprefixed names.
            var bones = rig.Selected ? rig.OracleBones : rig.defaultBones;
            var supports = rig.CurrentBootSupports;
            if (bones == null || supports == null) return;
            if (!ReferenceEquals(cachedBones, bones))
            {
                cachedBones = bones;
                string[] regions = { "thigh", "calf", "foot" };
                for (int side = 0; side < 2; side++)
                    for (int region = 0; region < 3; region++)
                    {
                        // For example, side 1 and region 2 on a Selected rig give "oracle_foot.r",
                        // stored in legs[5].
                        string name = (rig.Selected ? "oracle_" : "") + regions[region]
                            + (side == 0 ? ".l" : ".r");
                        // Array.Find returns the first bone with that exact name, or null if none
                        // matches.
                        legs[side * 3 + region] = Array.Find(bones,
                            b => b && b.name == name);
                    }
            }
            for (int i = 0; i < legs.Length; i++)
                if (!legs[i]) return;

            var space = rig.modelSpace;
            // groundY is captured before any bone moves so the hips can be restored to it later;
            // outside selection display it stays 0 and is unused.
            float groundY = selectionDisplay ? LowestSupport(space, supports) : 0f;
            // legs[1] and legs[4] are the calf bones, so these two points are the knee positions
            // the thighs are aimed at; legs[2] and legs[5] are the feet.
            var leftThigh = space.InverseTransformPoint(legs[1].position);
            var rightThigh = space.InverseTransformPoint(legs[4].position);
            var leftFoot = space.InverseTransformPoint(legs[2].position);
            var rightFoot = space.InverseTransformPoint(legs[5].position);
            float leftLimit = float.NegativeInfinity, rightLimit = float.PositiveInfinity;
            for (int i = 0; i < supports.Length; i++)
            {
                var s = supports[i];
                float localX = space.InverseTransformPoint(s.bone.TransformPoint(s.point)).x;
                // leftLimit keeps the largest x among left-foot supports and rightLimit the
                // smallest among right-foot supports; supports on other bones are ignored.
                if (s.bone == legs[2]) leftLimit = Mathf.Max(leftLimit, localX);
                else if (s.bone == legs[5]) rightLimit = Mathf.Min(rightLimit, localX);
            }
            // An infinite limit means a foot has no support points, so no spacing can be derived.
            if (float.IsInfinity(leftLimit) || float.IsInfinity(rightLimit)) return;

            float footInset = rightFoot.x - leftFoot.x;
            float railInset = (leftLimit - leftFoot.x) + (rightFoot.x - rightLimit);
            float margin = rig.Selected ? 0.1f : 0.035f;
            // railInset measures how far both feet's supports reach inward past the foot origins,
            // so this keeps rightLimit - leftLimit at least margin. Example with left at negative
            // x: feet at -0.05 and 0.05, limits 0.02 and -0.02 give railInset 0.14, so footInset
            // rises from 0.1 to 0.175.
            footInset = Mathf.Max(footInset, railInset + margin);
            // Example: footInset 0.175 on an unselected rig gives max(0.16, 0.1435) = 0.16.
            float hipInset = Mathf.Max(rig.Selected ? 0.34f : 0.16f, footInset * 0.82f);
            float hipCenter = (leftThigh.x + rightThigh.x) * 0.5f;
            float footCenter = (leftFoot.x + rightFoot.x) * 0.5f;
            for (int side = 0; side < 2; side++)
            {
                int baseIndex = side * 3;
                float sign = side == 0 ? -1f : 1f;
                var thigh = side == 0 ? leftThigh : rightThigh;
                var foot = side == 0 ? leftFoot : rightFoot;
                var footPose = legs[baseIndex + 2].rotation;
                // Points only move outward: sign*(x - center) is the current distance on that
                // side. With hipCenter 0, a left knee at -0.05 and hipInset 0.16 moves to -0.08,
                // while one already at -0.1 stays.
                thigh.x = hipCenter + sign * Mathf.Max(sign * (thigh.x - hipCenter), hipInset * 0.5f);
                foot.x = footCenter + sign * Mathf.Max(sign * (foot.x - footCenter), footInset * 0.5f);
                AimAtLateralTarget(space, legs[baseIndex], legs[baseIndex + 1], thigh);
                AimAtLateralTarget(space, legs[baseIndex + 1], legs[baseIndex + 2], foot);
                // The foot's world rotation saved before the thigh and calf turn is written back,
                // so only leg placement changes, not foot orientation.
                legs[baseIndex + 2].rotation = footPose;
            }

            if (selectionDisplay)
            {
                var hips = rig.FindJoint("hips");
                // Lifts or lowers the hips by the change in the lowest support height, so the
                // lowest contact point ends at groundY again.
                if (hips) hips.position += space.TransformVector(Vector3.up * (groundY - LowestSupport(space, supports)));
            }
        }

        /// <summary>
        /// Returns the lowest support height in model space, or positive infinity for an empty
        /// array.
        /// </summary>
        private static float LowestSupport(Transform space, InvokerOracleRig.Support[] supports)
        {
            float value = float.PositiveInfinity;
            foreach (var s in supports)
                value = Mathf.Min(value, space.InverseTransformPoint(s.bone.TransformPoint(s.point)).y);
            return value;
        }

        /// <summary>
        /// Rotates start so the segment to end points at a vector whose x is the goal's, clamped to
        /// 80% of the segment length, with the remaining length along the goal's y-z direction, so
        /// segment length is preserved. Example: length 0.4 and requested x 0.5 give x 0.32 and
        /// 0.24 along that direction.
        /// </summary>
        private static void AimAtLateralTarget(Transform space, Transform start, Transform end, Vector3 goal)
        {
            var startPosition = space.InverseTransformPoint(start.position);
            var current = space.InverseTransformPoint(end.position) - startPosition;
            float length = current.magnitude;
            if (length < 0.0001f) return;
            var requested = goal - startPosition;
            float x = Mathf.Clamp(requested.x, -length * 0.8f, length * 0.8f);
            var downward = new Vector3(0f, requested.y, requested.z).normalized;
            // Normalizing a near-zero vector yields zero, so a goal lying straight sideways has no
            // usable y-z direction and the bone is left alone.
            if (downward.sqrMagnitude < 0.5f) return;
            var target = new Vector3(x, 0f, 0f)
                + downward * Mathf.Sqrt(Mathf.Max(0f, length * length - x * x));
            // The world-space delta rotation is applied on the left of start.rotation, so it
            // rotates the bone in world space.
            start.rotation = Quaternion.FromToRotation(
                    space.TransformDirection(current), space.TransformDirection(target))
                * start.rotation;
        }
    }
}
