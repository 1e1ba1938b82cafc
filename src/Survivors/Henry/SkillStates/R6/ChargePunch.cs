/*
 * Holds the guard while the primary button stays down, then hands off to PunchAttack with a charge
 * and a fist. A release before tapThreshold is a tap with zero charge. After that the windup
 * animation plays once, and the charge grows with fixedAge measured against maxChargeTime. Light
 * punches toggle the gear controller's punchHand so that jabs alternate. Charged punches always
 * use hand 1 and leave the alternation as it was.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Charge Punch. Guard up to start it - a quick tap is the Jab Tap, holding it swings the arm back.
    /// Jabs alternate hands.
    /// </summary>
    public class ChargePunch : BaseSkillState
    {
        /// <summary>
        /// Seconds to reach full charge at an attack speed of 1.
        /// </summary>
        public static float baseMaxChargeTime = 1.2f;

        /// <summary>How long the guard has to be held before the charge starts. A tap is the Jab Tap.</summary>
        public static float tapThreshold = 0.18f;

        /// <summary>
        /// For example, an attack speed of 1.5 gives 1.2 / 1.5 = 0.8 s.
        /// </summary>
        private float maxChargeTime;
        /// <summary>
        /// Makes sure the windup crossfade plays only once; it runs on every instance, so everyone
        /// watching sees the windup.
        /// </summary>
        private bool showingWindup;

        /// <summary>True once the guard has been up long enough that it's a charge, not a tap.</summary>
        public bool IsCharging => fixedAge >= tapThreshold;

        public override void OnEnter()
        {
            base.OnEnter();

            // Swings are attack speed, like every other attack.
            maxChargeTime = baseMaxChargeTime / attackSpeedStat;

            StartAimMode(2f, false);

            // Fists up, the moment guard goes up - the tap swing plays straight off this.
            PlayCrossfade("Gesture, Override", "PunchGuard", 0.06f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Her body keeps turning to follow the camera while the swing is charging.
            if (characterBody)
            {
                characterBody.SetAimTimer(1f);
            }

            if (!showingWindup && fixedAge >= tapThreshold)
            {
                showingWindup = true;
                PlayCrossfade("Gesture, Override", "PunchWindup", 0.12f);
            }

            if (!isAuthority)
            {
                return;
            }

            // The charge ends when the button is released, when there is no input bank, or when
            // the full time is reached, which fires a punch at full charge.
            if (!(inputBank && inputBank.skill1.down) || fixedAge >= maxChargeTime)
            {
                // A quick tap is meant to be a jab.
                float charge = fixedAge < tapThreshold ? 0f : Mathf.Clamp01(fixedAge / maxChargeTime);

                int hand = 1;
                R6GearController gear = GetComponent<R6GearController>();
                // The 0.5 cutoff is the same one PunchAttack uses to decide Charged.
                if (charge < 0.5f && gear)
                {
                    hand = gear.punchHand;
                    gear.punchHand = 1 - gear.punchHand;
                }
                // PunchAttack serializes charge and hand, so every instance plays the same punch.
                outer.SetNextState(new PunchAttack { charge = charge, hand = hand });
            }
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return EntityStates.InterruptPriority.Skill;
        }
    }
}
