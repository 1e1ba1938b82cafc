/*
 * Wall traversal for the Young Sasuke body. Holding Jump in the air toward an upright wall
 * attaches the body; while Jump stays held it runs along the wall in the aim direction projected
 * onto the wall, never steeper downward than SasukeUpdateTuning.WallMinimumAngle, at
 * SasukeUpdateTuning.WallSpeed scaled by the body's movement modifiers. Releasing Jump, losing
 * the wall or landing lets go; back + Jump kicks off the wall. The jump path asks
 * CML2Controller.ProcessFlightJump first, so CML2 flight has priority over the wall and the
 * ordinary jump. Install hooks the main state's jump and the motor's move once at load.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia
{
    public sealed class WallRun : MonoBehaviour
    {
        /// <summary>True while the body is attached to a wall.</summary>
        public bool Running { get; private set; }
        /// <summary>Unit direction of travel, in the wall's plane.</summary>
        public Vector3 TravelDirection { get; private set; } = Vector3.up;
        /// <summary>The wall's normal, pointing away from the wall.</summary>
        public Vector3 Normal { get; private set; } = Vector3.back;

        const float Reach = 1.2f;
        CharacterBody body;
        float lastJumpTick;

        public static void Install()
        {
            On.EntityStates.GenericCharacterMain.ProcessJump += (orig, self) =>
            {
                var wall = self.characterBody ? self.characterBody.GetComponent<WallRun>() : null;
                if (!wall) { orig(self); return; }
                var flight = self.characterBody.GetComponent<CML2Controller>();
                if (flight && flight.ProcessFlightJump())
                {
                    // Flight owns this jump input: no wall and no ordinary jump.
                    if (wall.Running) wall.Detach("flight");
                    self.jumpInputReceived = false;
                    return;
                }
                if (wall.ProcessJump()) { self.jumpInputReceived = false; return; }
                // An ordinary jump let through in the air (the double jump) plays the flip.
                var motor = self.characterMotor; bool air = motor && !motor.isGrounded; int jumps = motor ? motor.jumpCount : 0;
                orig(self);
                if (air && motor.jumpCount > jumps) SasukeVisual.Find(self.characterBody)?.Flip();
            };
            On.RoR2.CharacterMotor.PreMove += (orig, motor, dt) =>
            {
                orig(motor, dt);
                var wall = motor.GetComponent<WallRun>();
                if (wall && wall.Running) wall.Steer(motor);
            };
        }

        void Awake() => body = GetComponent<CharacterBody>();

        void FixedUpdate()
        {
            if (!Running) return;
            // The jump path runs only while the Body machine is in its main state; any other
            // state (or death) lets go of the wall.
            if (!body || !body.healthComponent || !body.healthComponent.alive || Time.fixedTime - lastJumpTick > .1f) Detach("state");
        }

        void OnDisable() { if (Running) Detach("disabled"); }

        /// <summary>
        /// Returns true when the wall takes this tick's jump input, so the ordinary jump is skipped.
        /// </summary>
        bool ProcessJump()
        {
            if (!body) return false;
            var motor = body.characterMotor; var input = body.inputBank;
            if (!motor || !input || !motor.hasEffectiveAuthority) return false;
            lastJumpTick = Time.fixedTime;
            bool down = input.jump.down, pressed = input.jump.justPressed;
            if (Running)
            {
                if (motor.isGrounded) { Detach("landed"); return false; }
                if (!down) { Detach("released"); return false; }
                if (!FindWall(-Normal, out var stay)) { Detach("wall-lost"); return false; }
                Normal = stay.normal;
                if (Vector3.Dot(input.moveVector, Normal) > .3f)
                {
                    // back + Jump: kick off the wall.
                    Detach("kick");
                    motor.velocity = Normal * body.moveSpeed + Vector3.up * body.jumpPower * .8f;
                    motor.Motor.ForceUnground();
                    return true;
                }
                UpdateDirection(input);
                return true;
            }
            if (!down || motor.isGrounded) return false;
            Vector3 toward = Vector3.ProjectOnPlane(input.moveVector, Vector3.up);
            if (toward.sqrMagnitude < .01f) return false;
            toward.Normalize();
            if (!FindWall(toward, out var hit) || Mathf.Abs(hit.normal.y) > .3f || Vector3.Dot(toward, -hit.normal) < .3f) return false;
            Normal = hit.normal;
            UpdateDirection(input);
            Running = true;
            Log.Info("WALLRUN attach normal=" + Normal + " direction=" + TravelDirection);
            return pressed;
        }

        bool FindWall(Vector3 direction, out RaycastHit hit) =>
            Physics.Raycast(body.corePosition, direction, out hit, Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// The aim projected onto the wall; aiming into the wall runs straight up. Below the minimum
        /// angle the direction is raised to it, keeping its heading along the wall.
        /// </summary>
        void UpdateDirection(InputBankTest input)
        {
            Vector3 along = Vector3.ProjectOnPlane(input.aimDirection, Normal);
            if (along.sqrMagnitude < .01f) along = Vector3.ProjectOnPlane(Vector3.up, Normal);
            along.Normalize();
            float min = SasukeUpdateTuning.WallMinimumAngle.Value;
            if (Mathf.Asin(Mathf.Clamp(along.y, -1f, 1f)) * Mathf.Rad2Deg < min)
            {
                Vector3 flat = Vector3.ProjectOnPlane(along, Vector3.up);
                if (flat.sqrMagnitude < 1e-4f) flat = Vector3.Cross(Normal, Vector3.up);
                flat.Normalize();
                along = Vector3.ProjectOnPlane(flat * Mathf.Cos(min * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(min * Mathf.Deg2Rad), Normal).normalized;
            }
            TravelDirection = along;
        }

        /// <summary>Speed follows the body's movement modifiers: base speed 7 gives WallSpeed.</summary>
        public float Speed => SasukeUpdateTuning.WallSpeed.Value * (body ? body.moveSpeed / Mathf.Max(.1f, body.baseMoveSpeed) : 1f);

        void Steer(CharacterMotor motor)
        {
            motor.velocity = TravelDirection * Speed;
            motor.lastVelocity = motor.velocity;
        }

        public void Detach(string reason)
        {
            if (!Running) return;
            Running = false;
            Log.Info("WALLRUN detach reason=" + reason);
        }
    }
}
