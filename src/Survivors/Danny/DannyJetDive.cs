/*
 * An entity state that pushes the body in a straight line toward a chosen landing point at a fixed
 * speed. On the first ground contact after being airborne, it plays an explosion cue and spawns a
 * visual pulse, and the server fires a blast. The blast's radius grows with drop height and its
 * damage grows with the heat at dive start. The state tells the jetpack when the dive begins and
 * ends, grants fall-damage immunity while it runs, and after a real landing hands the body to the
 * slam-recovery component for a bounce. The creator sets Target, InitialHeat and StartHeight, and
 * these are sent over the network.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny {
    /// <summary>
    /// Dive state: sends Danny toward a selected surface and releases a
    /// heat-scaled blast on impact.
    /// </summary>
    public sealed class DannyJetDive : BaseState {
        public Vector3 Target;
        public float InitialHeat;
        public float StartHeight;
        /// <summary>
        /// timeout is the longest the dive may run before returning to the main state.
        /// </summary>
        private float blastRadius, timeout;
        private DannyJetpack jetpack;
        /// <summary>
        /// hadFallProtection records whether the immunity flag was already set, so OnExit only
        /// removes what this state added.
        /// </summary>
        private bool landed, wasAirborne, hadFallProtection;
        private Vector3 direction, entryVelocity;

        public override void OnEnter() {
            base.OnEnter();
            DannyVoice.Action(gameObject, 3);
            // Velocity before the dive takes over, later fed into the bounce after landing.
            entryVelocity = characterMotor.velocity;
            jetpack = GetComponent<DannyJetpack>();
            if (jetpack) jetpack.BeginDive();
            wasAirborne = characterMotor && !characterMotor.isGrounded;
            // Measure the launch height from the feet.
            StartHeight = Mathf.Max(StartHeight,
                characterBody.footPosition.y - Target.y);
            // The radius uses the larger of the height passed in and the current feet-to-target
            // drop.
            blastRadius = DannyDiveRules.RadiusForHeight(StartHeight);
            // Travel time at dive speed plus one second, clamped to 3–10 s; e.g. a 0.5 s trip
            // gives 1.5 s, which is raised to 3 s.
            timeout = Mathf.Clamp(Vector3.Distance(Target,
                characterBody.footPosition) / DannyDiveRules.Speed + 1f, 3f, 10f);
            direction = (Target - characterBody.footPosition).normalized;
            // Any path not pointing at least slightly downward (y above -0.1) is replaced by a
            // straight drop.
            if (direction.y > -.1f) direction = Vector3.down;
            hadFallProtection = (characterBody.bodyFlags
                & CharacterBody.BodyFlags.IgnoreFallDamage)
                == CharacterBody.BodyFlags.IgnoreFallDamage;
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (characterMotor) {
                // Clearing the move input on the authority keeps steering from fighting the forced
                // velocity.
                if (isAuthority) characterMotor.moveDirection = Vector3.zero;
                // Latched so a landing only counts after the body has actually been off the
                // ground.
                if (!characterMotor.isGrounded) wasAirborne = true;
                // Velocity is only forced while airborne; once grounded the motor is left alone.
                if (isAuthority && !characterMotor.isGrounded)
                    characterMotor.velocity = direction * DannyDiveRules.Speed;
                // The 0.1 s age check ignores a ground contact at the moment of entry, and landed
                // makes the impact fire once.
                if (wasAirborne && characterMotor.isGrounded
                    && fixedAge > .1f && !landed) {
                    landed = true;
                    if (jetpack) jetpack.PlayOneShot("deadpack_chimera_explode_01");
                    DannyDivePulse.Spawn(characterBody.footPosition, InitialHeat, blastRadius);
                    // The cue and pulse run on every instance, but damage only on the server; no
                    // falloff means full damage across the whole radius, and the attacker is never
                    // hit.
                    if (NetworkServer.active)
                        new BlastAttack {
                            attacker = gameObject,
                            inflictor = gameObject,
                            position = characterBody.footPosition,
                            radius = blastRadius,
                            baseDamage = damageStat * DannyDiveRules.DamageCoefficient(InitialHeat),
                            baseForce = 1100f,
                            bonusForce = Vector3.up * 500f,
                            teamIndex = GetTeam(),
                            crit = RollCrit(),
                            procCoefficient = .5f,
                            falloffModel = BlastAttack.FalloffModel.None,
                            attackerFiltering = AttackerFiltering.NeverHitSelf
                        }.Fire();
                }
            }
            // Only the authority ends the state, after a landing or when the timeout passes.
            if (isAuthority && (landed || fixedAge > timeout))
                outer.SetNextStateToMain();
        }

        public override void OnExit() {
            if (jetpack) jetpack.EndDive();
            if (!hadFallProtection) characterBody.bodyFlags
                &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            // The bounce is launched only after a real landing, on the authority, with the body
            // still alive.
            if (landed && isAuthority && characterBody.healthComponent.alive) {
                DannySlamRecovery recovery = GetComponent<DannySlamRecovery>();
                if (recovery)
                    recovery.Launch(DannySlamRecovery.BounceVelocity(
                        inputBank.aimDirection, characterDirection.forward, entryVelocity));
            }
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            // Field order here must match OnDeserialize exactly.
            writer.Write(Target); writer.Write(InitialHeat); writer.Write(StartHeight);
        }

        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            Target = reader.ReadVector3(); InitialHeat = reader.ReadSingle();
            StartHeight = reader.ReadSingle();
        }

        /// <summary>
        /// Only interrupts of PrioritySkill or higher can cut the dive short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.PrioritySkill;
    }
}
