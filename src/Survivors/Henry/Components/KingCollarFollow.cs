/*
 * Holds the collar bone at a fixed rotation offset from the head bone and chases that target by a
 * set fraction each LateUpdate, so the collar lags during turns. Awake finds both bones by name
 * and records the offset, and nothing runs if either bone is missing.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // The collar rides the head with a little inertia: it tracks the head's
    // rotation but slerps toward it rather than locking, so turning pulls the
    // collar slightly behind and it settles as the head stops. Uses a fixed
    // relative rotation captured at bind time, so it stays correct whatever the
    // authored static offset is.
    public class KingCollarFollow : MonoBehaviour
    {
        /// <summary>
        /// This is a Slerp factor per frame, not per second: at 0.65 a 20° gap closes to 7° in one
        /// call, and the lag varies with frame rate.
        /// </summary>
        public float follow = 0.65f; // fraction of the rotation chased per frame

        private Transform head;
        private Transform collar;
        private Quaternion rel;
        private bool ready;

        private void Awake()
        {
            head = Find(transform, "head");
            collar = Find(transform, "collar");
            if (head && collar)
            {
                // collar = head * rel (captured once, so it engages whatever the
                // rigged offset is without snapping anything on frame one).
                rel = Quaternion.Inverse(head.rotation) * collar.rotation;
                ready = true;
            }
        }

        private void LateUpdate()
        {
            if (!ready || !head || !collar) { return; }
            Quaternion target = head.rotation * rel;
            // The blend starts from whatever rotation the collar holds when LateUpdate runs; a
            // value of 1 would lock it rigidly to the head.
            collar.rotation = Quaternion.Slerp(collar.rotation, target, follow);
        }

        /// <summary>
        /// Depth-first search by exact name that returns the first match, including t itself, or
        /// null.
        /// </summary>
        private static Transform Find(Transform t, string n)
        {
            if (t.name == n) { return t; }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Find(t.GetChild(i), n);
                if (f) { return f; }
            }
            return null;
        }
    }
}
