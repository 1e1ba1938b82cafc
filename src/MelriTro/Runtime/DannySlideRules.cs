/*
 * Stateless checks that decide whether a slide may start and what speed it starts with.
 */
using UnityEngine;

namespace MelriTro.Runtime;

public static class DannySlideRules
{
    public static bool CanEnter(Vector3 velocity, Vector3 movement, bool sprint, float minimum)
    {
        velocity = Vector3.ProjectOnPlane(velocity, Vector3.up);
        movement = Vector3.ProjectOnPlane(movement, Vector3.up);
        // Both vectors are flattened first; entry needs sprint, flat speed at least minimum, real
        // input, and input within about 69.5° of travel (dot ≥ .35).
        return sprint && velocity.magnitude >= minimum && movement.sqrMagnitude > .01f && Vector3.Dot(velocity.normalized, movement.normalized) >= .35f;
    }
    public static float EntrySpeed(float incoming, float multiplier, float bonus) { return incoming * multiplier + bonus; }
}
