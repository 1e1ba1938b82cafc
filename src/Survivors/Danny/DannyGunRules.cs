/*
 * Formulas for a charged shot: charge time scaled by attack speed, damage and blast radius
 * interpolated by charge (clamped to 0–1), and a knockback impulse for a body near an explosion
 * that weakens with distance.
 */
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    public static class DannyGunRules
    {
        public static float ChargeDuration(float attackSpeed)
        {
            // Attack speed is floored at 0.2, so the duration is at most 5 × ChargeSeconds and
            // never divides by zero.
            return DannyTuning.ChargeSeconds / Mathf.Max(.2f, attackSpeed);
        }

        public static float Damage(float charge)
            => Mathf.Lerp(DannyTuning.NormalDamage, DannyTuning.ChargedDamage, Mathf.Clamp01(charge));

        public static float Radius(float charge)
            => Mathf.Lerp(1.5f, DannyTuning.ChargedRadius, Mathf.Clamp01(charge));

        public static Vector3 RocketImpulse(Vector3 bodyCentre, Vector3 explosion, float charge = 1f,
            float speedMultiplier = 1f)
        {
            var raw = bodyCentre - explosion;
            float distance = raw.magnitude;
            // Reach is the blast radius plus an extra reach that runs from 3 at zero charge to
            // RocketExtraReach at full charge, all scaled by RocketReachScale.
            float range = (Radius(charge) + Mathf.Lerp(3f, DannyTuning.RocketExtraReach, Mathf.Clamp01(charge))) * DannyTuning.RocketReachScale;
            if (distance >= range) return Vector3.zero;
            // The push direction is tilted upward by 0.18 before normalising. A body exactly at
            // the explosion is pushed straight up.
            var direction = ((raw.sqrMagnitude > .0001f ? raw.normalized : Vector3.up) + Vector3.up * .18f).normalized;
            // Force is scaled by a speed multiplier of at least 1, by 0.35 to 1 with charge, and
            // by 1 down to 0.5 with distance. For example, a full charge at half range gives 0.75
            // × RocketForce.
            return direction * DannyTuning.RocketForce * Mathf.Max(1f, speedMultiplier)
                * Mathf.Lerp(.35f, 1f, Mathf.Clamp01(charge))
                * Mathf.Lerp(1f, .5f, Mathf.Clamp01(distance / range));
        }
    }
}
