/*
 * Animates a float from its current value to a new target over a set duration along a smoothstep
 * curve; callers start a move with To, advance it each frame with Tick and read value.
 */
using System;

namespace EvriNia.Radioport
{
    // Scalar that eases toward its target.
    public class Glide
    {
        public float value, target;
        private float from, t = 1, dur = 0.3f;

        public Glide(float v) { value = target = from = v; }

        public void To(float v, float seconds)
        {
            if (Math.Abs(v - target) < 0.0001f) return;
            from = value; target = v;
            dur = Math.Max(0.001f, seconds); t = 0;
        }

        // Returns false once settled.
        public bool Tick(float dt)
        {
            if (t >= 1) return false;
            t = Math.Min(1, t + dt / dur);
            float u = t * t * (3 - 2 * t);   // smoothstep ease
            value = from + (target - from) * u;
            return true;
        }
    }
}
