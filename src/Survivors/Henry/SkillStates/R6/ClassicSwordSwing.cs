/*
 * Runs a four-step sword string driven by the base state's swingIndex. Indexes 0 to 2 are light
 * slashes that alternate muzzles, and index 3 or higher is the finisher, with heavier values, the
 * lunge clip and a forward lunge. On the authority, the finisher empties the primary's stock. When
 * a VR head direction is available, it also fixes the facing and lunge direction to that head
 * direction for the whole state.
 */
using EvriNia.Survivors.Henry.Components;
using EvriNia.Modules.BaseStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Zone 4 - Swordsman. A proper combo: slash, slash, slash, finisher. The finisher ends the run,
    /// heavier and followed by no instant retry - the sword takes a beat to come back.
    /// </summary>
    public class ClassicSwordSwing : BaseMeleeAttack
    {
        /// <summary>
        /// Set only for a finisher on the authority when TryGetHeadForward succeeds; lungeDir then
        /// holds that direction for the rest of the state.
        /// </summary>
        private bool vrLunge;
        private Vector3 lungeDir;

        /// <summary>
        /// Any index above 3 also counts as the finisher.
        /// </summary>
        private bool Finisher => swingIndex >= 3;

        public override void OnEnter()
        {
            hitboxGroupName = "ClassicSwordGroup";
            damageType = DamageTypeCombo.GenericPrimary;

            damageCoefficient = Finisher ? 2.5f : 1f;
            procCoefficient = 1f;
            pushForce = Finisher ? 1200f : 300f;
            bonusForce = Vector3.zero;

            baseDuration = Finisher ? 0.7f : 0.45f;

            attackStartPercentTime = Finisher ? 0.2f : 0.15f;
            attackEndPercentTime = Finisher ? 0.45f : 0.45f;
            // The finisher's later early exit keeps it committed for longer: 80% of 0.7 s against
            // 60% of 0.45 s.
            earlyExitPercentTime = Finisher ? 0.8f : 0.6f;

            hitStopDuration = Finisher ? 0.1f : 0.03f;
            attackRecoil = Finisher ? 1.2f : 0.5f;
            hitHopVelocity = 4f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            // Even indexes use the left muzzle and odd ones the right, so 0 and 2 swing left and 1
            // and 3 swing right.
            muzzleString = swingIndex % 2 == 0 ? "SwingLeft" : "SwingRight";
            playbackRateParam = Finisher ? "Punch.playbackRate" : "Slash.playbackRate";
            swingEffectPrefab = HenryAssets.swordSwingEffect;
            hitEffectPrefab = HenryAssets.swordHitImpactEffect;
            impactSound = HenryAssets.swordHitSoundEvent.index;

            base.OnEnter();

            // VR's final punch goes along the head, not along Jane's editable facing vector.
            // Desktop still uses the character's aim through normal movement/camera facing.
            if (Finisher && isAuthority
                && Components.R6VRHand.TryGetHeadForward(characterBody, out lungeDir))
            {
                vrLunge = true;
                if (characterDirection)
                {
                    characterDirection.forward = lungeDir;
                    characterDirection.moveVector = lungeDir; // so the body turns to face it
                }
            }

            if (isAuthority)
            {
                // Every swing, the finisher included, is reported as a light punch.
                R6Progress.NotePunch(gameObject, false);

                // The finisher is followed by a gap, whether it lands or not.
                if (Finisher)
                {
                    // The stock is emptied on entering the finisher, before anything is known
                    // about whether it hits.
                    StartComboCooldown();
                }
            }
        }

        /// <summary>
        /// Empties the primary's stock so the string can't restart at once.
        /// </summary>
        private void StartComboCooldown()
        {
            GenericSkill primary = skillLocator ? skillLocator.primary : null;
            if (primary)
            {
                // With zero stock the primary can't start again until its own recharge gives stock
                // back.
                primary.stock = 0;
            }
        }

        protected override void PlayAttackAnimation()
        {
            string clip;
            switch (swingIndex)
            {
                case 0: clip = "SwordSlash1"; break;
                case 1: clip = "SwordSlash2"; break;
                case 2: clip = "SwordSlash3"; break;
                // The default case covers index 3 and anything above it.
                default: clip = "SwordLunge"; break;
            }
            PlayCrossfade("Gesture, Override", clip, playbackRateParam, duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // VR's final punch stays oriented by the player's head instead of Jane's stored facing.
            if (vrLunge && isAuthority && characterDirection)
            {
                characterDirection.moveVector = lungeDir;
            }

            // The finisher lunges you into the hit.
            if (Finisher && isAuthority && characterMotor && characterDirection
                && stopwatch < duration * 0.35f)
            {
                // On desktop the lunge reads the current forward each tick, so it follows any
                // turning; VR keeps the head direction captured on entry.
                Vector3 dash = vrLunge ? lungeDir : characterDirection.forward;
                // The lunge runs at three times move speed; with a move speed of 7 and a 0.7 s
                // duration, that is 21 units per second for about 0.245 s, roughly 5 units in all.
                characterMotor.rootMotion += dash * moveSpeedStat * 3f * Time.fixedDeltaTime;
            }
        }
    }
}
