/*
 * Shakes its own transform around the local position captured at Start for duration seconds, then
 * restores that position and removes itself.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>Random positional jitter for a fraction of a second on impacts.
    /// Acts on the local position of the Transform only and restores the original
    /// position when done.</summary>
    public class KingJitter : MonoBehaviour
    {
        public float duration = 0.09f;   // short shudder, not a sustained sway
        public float amount = 0.05f;     // max localPosition displacement

        float age;
        Vector3 basePos;

        /// <summary>
        /// Captured once, so any localPosition changes made by other code during the shake are
        /// overwritten.
        /// </summary>
        void Start() { basePos = transform.localPosition; }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= duration)
            {
                transform.localPosition = basePos;
                Destroy(this);
                return;
            }
            // A fresh offset inside a sphere of radius amount each frame, relative to the base
            // rather than accumulated.
            transform.localPosition = basePos + Random.insideUnitSphere * amount;
        }
    }
}
