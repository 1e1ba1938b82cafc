/*
 * Straightens a character's legs while it stands nearly still, rotating bones after animation has
 * posed them. Awake finds the thigh, calf and foot bones by exact name anywhere below this
 * transform. Each frame, at speeds up to 0.4, both thighs are turned to point down and slightly
 * outward from the midpoint between them. Both calves are then turned to point straight down.
 * Nothing happens unless both thighs and both calves are found.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>
    /// The very late execution order makes this LateUpdate run after most other scripts',
    /// overriding the animated pose.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class InvokerStanceFix : MonoBehaviour
    {
        private Transform thighL, thighR, calfL, calfR, footL, footR;
        private CharacterMotor motor;
        private void Awake()
        {
            thighL = FindNamed(transform, "thigh.l");
            thighR = FindNamed(transform, "thigh.r");
            calfL = FindNamed(transform, "calf.l");
            calfR = FindNamed(transform, "calf.r");
            footL = FindNamed(transform, "foot.l");
            footR = FindNamed(transform, "foot.r");
            // If no foot bone is named, the calf's first child is used as the foot.
            if (!footL && calfL && calfL.childCount > 0) footL = calfL.GetChild(0);
            if (!footR && calfR && calfR.childCount > 0) footR = calfR.GetChild(0);
            motor = GetComponentInParent<CharacterMotor>();
        }

        private void LateUpdate()
        {
            if (!thighL || !thighR || !calfL || !calfR) return;
            // Only standing poses are corrected; movement is left untouched.
            if (motor && motor.velocity.magnitude > 0.4f) return;
            var pelvis = (thighL.position + thighR.position) * 0.5f;
            StraightenLeg(thighL, calfL, footL, pelvis);
            StraightenLeg(thighR, calfR, footR, pelvis);
        }

        private static void StraightenLeg(Transform thigh, Transform calf, Transform foot, Vector3 pelvis)
        {
            // The thigh points down with a small outward angle.
            var outward = Vector3.ProjectOnPlane(thigh.position - pelvis, Vector3.up);
            // A thigh directly under the pelvis has no outward direction, so world right is used
            // instead.
            if (outward.sqrMagnitude < 0.0001f) outward = Vector3.right;
            outward.Normalize();
            // For example, an outward direction of (1,0,0) gives (0.2,−1,0), normalized to about
            // (0.196,−0.981,0), which is roughly 11.3 degrees off vertical.
            var thighTarget = (Vector3.down + outward * 0.20f).normalized;
            Aim(thigh, calf.position - thigh.position, thighTarget);

            var calfPosition = calf.position;
            // With no foot, the current direction is already straight down, so the calf is left as
            // it is.
            var footPosition = foot ? foot.position : calfPosition + Vector3.down;
            Aim(calf, footPosition - calfPosition, Vector3.down);
        }

        private static void Aim(Transform bone, Vector3 current, Vector3 desired)
        {
            if (current.sqrMagnitude < 0.0001f || desired.sqrMagnitude < 0.0001f) return;
            // The correction is applied in world space on top of the current rotation, and child
            // bones move with it.
            bone.rotation = Quaternion.FromToRotation(current.normalized, desired.normalized) * bone.rotation;
        }

        /// <summary>
        /// Searches depth-first and returns the first match, including the root itself.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (root.name == name) return root;
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindNamed(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }
    }
}
