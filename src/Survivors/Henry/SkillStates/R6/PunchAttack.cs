/*
 * Sets up the shared melee base from a charge between 0 and 1, assigning every tuning value before
 * base.OnEnter runs. The charge scales damage, push, hit stop and recoil linearly. At 0.5 or more
 * the punch counts as charged: it lasts longer, plays the charged clip and drifts forward early in
 * the swing. Both charge and hand are serialized so that other instances pick the same clip and
 * values.
 */
using EvriNia.Modules.BaseStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// The Jab Tap (short) or Charged Punch (held).
    /// </summary>
    public class PunchAttack : BaseMeleeAttack
    {
        public float charge;

        /// <summary>Which fist this one comes out of. Keeps a run of jabs alternating.</summary>
        public int hand = 1;

        /// <summary>
        /// The same 0.5 threshold that ChargePunch uses to decide whether to alternate hands.
        /// </summary>
        private bool Charged => charge >= 0.5f;

        public override void OnEnter()
        {
            hitboxGroupName = "PunchGroup";
            damageType = DamageTypeCombo.GenericPrimary;

            // Ranges from 2.4 at zero charge to 8 at full charge; a charge of 0.5 gives 5.2.
            damageCoefficient = Mathf.Lerp(2.4f, 8f, charge);
            procCoefficient = 1f;
            // Ranges from 400 to 2500; a charge of 0.5 gives 1450.
            pushForce = Mathf.Lerp(400f, 2500f, charge);
            bonusForce = Vector3.zero;

            // The duration jumps at the 0.5 threshold instead of scaling with the charge.
            baseDuration = Charged ? 0.8f : 0.45f;

            attackStartPercentTime = 0.12f;
            attackEndPercentTime = 0.35f;
            earlyExitPercentTime = 0.5f;

            hitStopDuration = Mathf.Lerp(0.03f, 0.15f, charge);
            // Ranges from 0.5 at zero charge to 1.5 at full charge.
            attackRecoil = 0.5f + charge;
            hitHopVelocity = 4f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            muzzleString = "SwingCenter";
            playbackRateParam = "Punch.playbackRate";
            swingEffectPrefab = HenryAssets.fistSwingEffect;
            hitEffectPrefab = HenryAssets.fistHitImpactEffect;
            impactSound = HenryAssets.swordHitSoundEvent.index;

            base.OnEnter();

            if (isAuthority)
            {
                EvriNia.Survivors.Henry.Components.R6Progress.NotePunch(gameObject, Charged);
            }
        }

        protected override void PlayAttackAnimation()
        {
            // Hand 0 plays the left jab and any other value the right one; a charged punch ignores
            // the hand.
            string clip = Charged ? "PunchCharged" : (hand == 0 ? "PunchJabL" : "PunchJabR");
            PlayCrossfade("Gesture, Override", clip, playbackRateParam, duration, 0.05f);
        }

        // The charged hit carries her into the blow a little.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The drift applies only during the first 35% of the duration, for example the first
            // 0.28 s of 0.8 s.
            if (isAuthority && Charged && characterMotor && characterDirection
                && stopwatch < duration * 0.35f)
            {
                // The drift speed is moveSpeedStat × 2.5 × charge per second; at full charge with
                // a move speed of 7 that comes to 17.5 units per second.
                characterMotor.rootMotion += characterDirection.forward
                    * moveSpeedStat * 2.5f * charge * Time.fixedDeltaTime;
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(charge);
            writer.Write(hand);
        }

        /// <summary>
        /// The read order, a float then an int, must match the write order in OnSerialize.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charge = reader.ReadSingle();
            hand = reader.ReadInt32();
        }
    }
}
