/*
 * Keeps one component per animator object that freezes the animator and restores its saved speed
 * when the longest requested window ends.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>Freezes a body's animation for a short time on heavy impact.
    /// Animator.speed = 0 stops the animation outright; once the window ends
    /// the saved speed is restored. Reapplication just extends the window.</summary>
    public class KingHitstop : MonoBehaviour
    {
        Animator anim;
        float speed = 1f, until;

        public static void Apply(Animator a, float time)
        {
            if (!a) return;
            var h = a.GetComponent<KingHitstop>();
            if (!h) h = a.gameObject.AddComponent<KingHitstop>();
            // anim is null for a new or parked component, so the speed is saved only at the start
            // of a window; repeated calls within a window keep the first saved speed.
            if (h.anim == null)
            {
                h.anim = a;
                // If some other mod already froze this animator (speed 0), saving that as
                // "normal" would pin it frozen forever; floor at 1.
                h.speed = a.speed > 0f ? a.speed : 1f;
            }
            // Max keeps a shorter later call from cutting the window: with until at 5.2, a call at
            // 5.0 for 0.1 leaves it at 5.2. A stale value from a finished window is always smaller
            // than the new end.
            h.until = Mathf.Max(h.until, Time.time + time);
            a.speed = 0f;
            h.enabled = true;
        }

        void Update()
        {
            // Animator gone mid-window: remove this component.
            if (!anim) { Destroy(this); return; }
            // Uses scaled Time.time, so the freeze lasts longer in slow motion.
            if (Time.time >= until)
            {
                anim.speed = speed;
                // Clearing anim marks the window as finished, so the next Apply saves the speed
                // again.
                anim = null;
                // Park instead of Destroy; Apply re-enables.
                enabled = false;
            }
        }
    }
}
