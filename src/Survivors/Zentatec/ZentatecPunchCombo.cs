/*
 * Primary punch combo on BaseMeleeAttack. Before base.OnEnter, it fills in the base attack fields,
 * picking jab or finisher values from swingIndex. Swings 0 to 2 are jabs, and swing 3 or later is
 * the finisher. The finisher hits harder and longer and zeroes the primary stock on entry. During
 * its first 35% it also lunges forward through root motion.
 */
using EvriNia.Modules.BaseStates;
using RoR2;
using UnityEngine;
using EvriNia.Survivors.Henry;

namespace EvriNia.Survivors.Zentatec
{
    // Daston의 주먹 콤보 — 3연타 + 4타 강타, BaseMeleeAttack 기반.
    public class ZentatecPunchCombo : BaseMeleeAttack
    {
        /// <summary>
        /// swingIndex comes from the base class, so any index of 3 or more is treated as the
        /// finisher.
        /// </summary>
        private bool Finisher => swingIndex >= 3;            // 4타 — 강타

        public override void OnEnter()
        {
            hitboxGroupName = "PunchGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            // The finisher deals 2.5× damage against 1× for a jab, with pushForce 1200 against
            // 300.
            damageCoefficient = Finisher ? 2.5f : 1f;
            procCoefficient = 1f;
            pushForce = Finisher ? 1200f : 300f;
            bonusForce = Vector3.zero;
            baseDuration = Finisher ? 0.7f : 0.45f;
            attackStartPercentTime = Finisher ? 0.2f : 0.12f;
            // Sets the hit window as fractions of the duration: 0.12 to 0.4 for jabs and 0.2 to
            // 0.45 for the finisher.
            attackEndPercentTime = Finisher ? 0.45f : 0.4f;
            earlyExitPercentTime = Finisher ? 0.8f : 0.6f;
            hitStopDuration = Finisher ? 0.1f : 0.03f;
            attackRecoil = Finisher ? 1.2f : 0.5f;
            hitHopVelocity = 4f;
            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            muzzleString = "SwingCenter";
            playbackRateParam = "Punch.playbackRate";
            swingEffectPrefab = HenryAssets.fistSwingEffect;
            hitEffectPrefab = HenryAssets.fistHitImpactEffect;
            impactSound = HenryAssets.swordHitSoundEvent.index;

            base.OnEnter();
            // Only the authority empties the stock, so the next primary must wait for the skill to
            // recharge.
            if (isAuthority && Finisher) StartComboCooldown();
        }

        // 강타에 들어서면 주 스킬 스톡을 비운다
        private void StartComboCooldown()
        {
            var skill = skillLocator ? skillLocator.primary : null;
            if (skill) skill.stock = 0;
        }

        protected override void PlayAttackAnimation()
        {
            string anim;
            // Jabs alternate left, right, left, and every index of 3 or more plays PunchCharged.
            switch (swingIndex)
            {
                case 0: anim = "PunchJabL"; break;
                case 1: anim = "PunchJabR"; break;
                case 2: anim = "PunchJabL"; break;
                default: anim = "PunchCharged"; break;          // 4타(강타)
            }
            PlayCrossfade("Gesture, Override", anim, playbackRateParam, duration, 0.05f);
        }

        // 강타는 처음 35% 동안 앞으로 돌진
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Adds moveSpeedStat × 3 per second to root motion. At a move speed of 7 that is 21
            // units per second, applied only while stopwatch is under 35% of the duration.
            if (Finisher && isAuthority && characterMotor && characterDirection && stopwatch < duration * 0.35f)
                characterMotor.rootMotion += characterDirection.forward * moveSpeedStat * 3f * Time.fixedDeltaTime;
        }
    }
}
