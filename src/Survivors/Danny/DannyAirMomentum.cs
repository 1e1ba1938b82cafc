/*
 * Carries horizontal momentum after an impulse and lets input steer it while airborne. Arm stores
 * the flattened velocity; each authoritative FixedUpdate then slides it along steep walls ahead,
 * turns it toward input, and writes it to motor.moveDirection. Momentum ends on landing after
 * having left the ground, on death, slide, ultimate, dive, or speed under 1. While jetpack flying,
 * pulling back brakes toward normal move speed before handing control back.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny;

[DefaultExecutionOrder(1150)]
public sealed class DannyAirMomentum : MonoBehaviour
{
    private CharacterBody body;
    private CharacterMotor motor;
    private InputBankTest input;
    private DannyBodyDriver driver;
    private DannyJetpack jet;
    private bool active, airborne, braking;
    private Vector3 carried, brakingWish;
    public bool Active => active;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        motor = GetComponent<CharacterMotor>();
        input = GetComponent<InputBankTest>();
        driver = GetComponent<DannyBodyDriver>();
        jet = GetComponent<DannyJetpack>();
    }

    public void Arm(Vector3 velocity)
    {
        carried = Vector3.ProjectOnPlane(velocity, Vector3.up);
        // Only flat speeds above 1 activate momentum.
        active = carried.sqrMagnitude > 1f;
        airborne = false;
        braking = false;
    }

    private void FixedUpdate()
    {
        if (!active || !body || !body.hasEffectiveAuthority || !motor) return;
        // airborne latches, so a grounded frame right after Arm does not end momentum; only
        // landing after leaving the ground does.
        if (!motor.isGrounded) airborne = true;
        if (!body.healthComponent.alive || (airborne && motor.isGrounded) || driver.Sliding || driver.Ultimating || (jet && jet.IsDiving))
        {
            active = false;
            return;
        }
        var speed = carried.magnitude;
        if (speed < 1f)
        {
            active = false;
            return;
        }
        // Probe covers one step of travel plus .15, e.g. speed 20 at a 0.02 s step gives 0.55.
        var floorRayDistance = speed * Time.fixedDeltaTime + .15f;
        var radius = Mathf.Max(.1f, motor.Motor.Capsule.radius * .9f);
        var direction = carried / speed;
        // A hit with |normal.y| under .6 counts as a wall; carried loses the part heading into it
        // and stays horizontal.
        if (Physics.SphereCast(body.corePosition, radius, direction, out var hit, floorRayDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            && Mathf.Abs(hit.normal.y) < .6f)
        {
            carried = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(carried, hit.normal), Vector3.up);
            speed = carried.magnitude;
            if (speed < 1f) { active = false; return; }
            direction = carried / speed;
        }
        var flying = jet && jet.IsFlying;
        if (!flying) braking = false;
        if (input && input.moveVector.sqrMagnitude > .01f)
        {
            var wish = Vector3.ProjectOnPlane(input.moveVector, Vector3.up).normalized;
            if (braking && Vector3.Dot(wish, brakingWish) < .5f) braking = false;
            // Input more than about 99° from travel (dot < −.15) while flying starts braking;
            // braking stops once input swings more than 60° from the brake direction (dot < .5).
            if (flying && Vector3.Dot(direction, wish) < -.15f)
            {
                braking = true;
                brakingWish = wish;
            }
            if (flying && braking)
            {
                var releaseSpeed = Mathf.Max(1f, body.moveSpeed);
                var releaseVelocity = wish * releaseSpeed;
                carried = Vector3.MoveTowards(carried, releaseVelocity, DannyTuning.JetBrakeAcceleration * Time.fixedDeltaTime);
                motor.velocity = new Vector3(carried.x, motor.velocity.y, carried.z);
                // moveDirection is velocity divided by walkSpeed, matching the unbraked path at
                // the end.
                motor.moveDirection = carried / Mathf.Max(.1f, motor.walkSpeed);
                // When within .2 of the release velocity, momentum ends and plain input steering
                // resumes.
                if (Vector3.Distance(carried, releaseVelocity) < .2f) { active = false; braking = false; motor.moveDirection = wish; }
                return;
            }
            // Steering turns 160°/s while flying and 70°/s otherwise: 3.2° or 1.4° per 0.02 s
            // step.
            var rate = (flying ? 160f : 70f) * Mathf.Deg2Rad * Time.fixedDeltaTime;
            direction = Vector3.RotateTowards(direction, wish, rate, 0f).normalized;
        }
        carried = direction * speed;
        motor.moveDirection = carried / Mathf.Max(.1f, motor.walkSpeed);
    }

    private void OnDisable() { active = false; }
}
