/*
 * Runs a bomb jump as a short skill state. On entry it fixes a facing from the aim, flattened onto
 * the ground, and a separate flip direction from movement input, then shows the bomb in hand.
 * After the windup the bomb explodes once. The explosion hides the bomb and arms an optional fall
 * guard. On the authority it also blasts enemies at the feet and replaces the motor's velocity
 * with the launch. The cosmetic flip runs on every instance, and the server deals a non-lethal
 * share of the blast back to the user. The exploded flag limits Explode to a single call, whether
 * OnEnter or FixedUpdate makes it. OnExit clears the bomb visuals even if the state is cut short.
 */
using EntityStates;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Utility bomb jump. The bomb goes off where Jane stands, for blast damage, and launches her
    /// along the aim while she flips.
    /// </summary>
    public class R6BombJump : BaseSkillState
    {
        /// <summary>
        /// Seconds from entry to the blast; a value of zero or less makes OnEnter explode at once.
        /// </summary>
        public static float windup = 0.25f;
        /// <summary>
        /// Seconds the state lingers after the blast, so the whole state lasts windup +
        /// afterExplode, 0.45 s with these values.
        /// </summary>
        public static float afterExplode = 0.2f;

        /// <summary>
        /// Shared by every instance; if both sources fail it stays null, and the getter tries again
        /// on the next use.
        /// </summary>
        private static GameObject explosionEffect;
        private Vector3 launchDir;
        private Vector3 faceDir;
        private Vector3 flipDir;
        private bool exploded;
        private GameObject bombModel;

        /// <summary>
        /// Tries the game's stock explosion prefab first and falls back to the mod's own asset; the
        /// result can still be null, which BlastEnemies checks.
        /// </summary>
        private static GameObject ExplosionEffect
        {
            get
            {
                if (!explosionEffect)
                {
                    explosionEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick");
                }
                if (!explosionEffect)
                {
                    explosionEffect = HenryAssets.bombExplosionEffect;
                }
                return explosionEffect;
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // Only the local player's own survivor counts toward progress.
            if (isAuthority && characterBody && characterBody.isPlayerControlled
                && characterBody.bodyIndex == BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName))
            {
                R6Progress.NoteBombJump();
            }

            // The facing is the aim, flattened onto the ground.
            faceDir = GetAimRay().direction;
            faceDir.y = 0f;
            // An aim close to straight up or down flattens to a vector shorter than 0.1 (squared
            // 0.01), which is too short to normalize reliably, so the character's current forward
            // is used instead.
            if (faceDir.sqrMagnitude < 0.01f)
            {
                faceDir = characterDirection ? characterDirection.forward : transform.forward;
            }
            faceDir.Normalize();

            launchDir = faceDir;

            // Where it launches, and which way it spins, are NOT the same direction.
            //
            // The jump always goes along the aim; the flip follows the movement input when there is any.
            flipDir = faceDir;
            if (inputBank)
            {
                Vector3 move = inputBank.moveVector;
                move.y = 0f;
                // Input shorter than 0.2 (squared 0.04) counts as none, so slight stick drift
                // doesn't steer the flip.
                if (move.sqrMagnitude > 0.04f)
                {
                    flipDir = move.normalized;
                }
            }

            // Face the aim and drop any walking input.
            FaceCamera();
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }

            // Show the bomb in hand until it goes off.
            Transform bombMesh = FindModelChild("GearBomb");
            if (bombMesh)
            {
                bombModel = bombMesh.gameObject;
                bombModel.SetActive(true);
            }
            // The gear controller's flag and the model are cleared together, both in Explode and
            // again in OnExit.
            SetBombHeld(true);

            PlayCrossfade("Gesture, Override", "BombJump", 0.05f);

            if (windup <= 0f)
            {
                Explode();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            FaceCamera();

            // The exploded check keeps a zero windup, which already exploded in OnEnter, from
            // exploding a second time.
            if (!exploded && fixedAge >= windup)
            {
                Explode();
            }

            // Only the authority ends the state; other instances follow the networked state
            // change.
            if (isAuthority && exploded && fixedAge >= windup + afterExplode)
            {
                outer.SetNextStateToMain();
            }
        }

        // The model faces the aim, not its own motion.
        private void FaceCamera()
        {
            if (isAuthority && characterDirection)
            {
                characterDirection.moveVector = faceDir;
            }
        }

        private void Explode()
        {
            // The flag is set before anything else, so a later FixedUpdate can never call Explode
            // again.
            exploded = true;

            // The position is taken once, so the effect, the blast and the self-damage all use the
            // same point.
            Vector3 feet = characterBody ? characterBody.footPosition : transform.position;

            if (bombModel)
            {
                bombModel.SetActive(false);
            }
            SetBombHeld(false);

            // Arm the fall guard for the landing.
            R6FallGuard guard = GetComponent<R6FallGuard>();
            if (guard)
            {
                guard.Arm();
            }

            Util.PlaySound("Play_commando_M2_grenade_explo", gameObject);

            if (isAuthority)
            {
                BlastEnemies(feet);
                Launch();

                // Keeps her facing where she's going for the next second, not where it left her.
                if (characterBody)
                {
                    characterBody.SetAimTimer(1f);
                }
            }

            // The flip plays for whoever's watching. It's cosmetic, so it doesn't need authority.
            R6BombFlip flip = GetComponent<R6BombFlip>();
            if (flip)
            {
                // Only the authority passes the flip direction built from its own input; other
                // instances pass a zero vector.
                flip.Begin(isAuthority ? flipDir : Vector3.zero, 0.7f);
            }

            // Damage to the user is applied only on the server.
            if (NetworkServer.active)
            {
                HurtSelf(feet);
            }
        }

        // Hands go empty if the state is cut off before the throw itself.
        public override void OnExit()
        {
            if (bombModel)
            {
                bombModel.SetActive(false);
            }
            SetBombHeld(false);
            base.OnExit();
        }

        private void SetBombHeld(bool held)
        {
            R6GearController gear = GetComponent<R6GearController>();
            if (gear)
            {
                gear.bombHeld = held;
            }
        }

        private void BlastEnemies(Vector3 feet)
        {
            GameObject explosion = ExplosionEffect;
            if (explosion)
            {
                // The final true argument sends the effect to the other clients as well.
                EffectManager.SpawnEffect(explosion, new EffectData
                {
                    origin = feet,
                    scale = 10f // matched to the blast radius, so what you see is what it hits
                }, true);
            }

            // Deals a flat 4x damage with no falloff across a 10 m radius; a damageStat of 12
            // gives 48 to every enemy inside. NeverHitSelf leaves the user out, and HurtSelf
            // applies her share separately.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = TeamComponent.GetObjectTeam(gameObject),
                baseDamage = damageStat * 4f,
                baseForce = 1500f,
                bonusForce = Vector3.up * 600f,
                position = feet,
                radius = 10f,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                crit = RollCrit(),
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericUtility,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        // Ungrounds the motor first, then writes the launch straight into its velocity.
        private void Launch()
        {
            if (!characterMotor) return;

            ((KinematicCharacterController.BaseCharacterController)characterMotor).Motor.ForceUnground(0.1f);
            // The launch replaces the velocity rather than adding to it: 16 along the flattened
            // aim and 24 up, about 28.8 in all.
            characterMotor.velocity = launchDir * 16f + Vector3.up * 24f;
            // Movement input can't bend the arc until the character touches something.
            characterMotor.disableAirControlUntilCollision = true;
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        // A quarter of the blast comes back to the user, and it can't kill.
        private void HurtSelf(Vector3 feet)
        {
            // With no health component, the user takes no damage.
            if (!healthComponent)
            {
                return;
            }

            // 4 × 0.25 equals one damageStat, so a damageStat of 12 costs the user 12 health. The
            // null attacker and zero proc coefficient keep the hit from counting as an attack by
            // anyone.
            DamageInfo info = new DamageInfo
            {
                damage = damageStat * 4f * 0.25f,
                attacker = null,
                inflictor = null,
                position = feet,
                force = Vector3.zero,
                crit = false,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageType.NonLethal
            };
            // No procs on it - it's self-damage, and it's only meant to sting.
            info.procChainMask = default(ProcChainMask);
            healthComponent.TakeDamage(info);
        }
    }
}
