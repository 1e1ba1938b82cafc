using EvriNia.Modules.BaseStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // The template's sword combo: two alternating swings on the "SwordGroup" hit box group.
    public class SlashCombo : BaseMeleeAttack
    {
        public override void OnEnter()
        {
            hitboxGroupName = "SwordGroup";

            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = HenryStaticValues.swordDamageCoefficient;
            procCoefficient = 1f;
            pushForce = 300f;
            bonusForce = Vector3.zero;
            baseDuration = 1f;

            // Fractions of the duration: the hit box is live from 20 % to 40 %, and the next swing can start at 60 %.
            attackStartPercentTime = 0.2f;
            attackEndPercentTime = 0.4f;
            earlyExitPercentTime = 0.6f;

            hitStopDuration = 0.012f;
            attackRecoil = 0.5f;
            hitHopVelocity = 4f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            muzzleString = swingIndex % 2 == 0 ? "SwingLeft" : "SwingRight";
            playbackRateParam = "Slash.playbackRate";
            swingEffectPrefab = HenryAssets.swordSwingEffect;
            hitEffectPrefab = HenryAssets.swordHitImpactEffect;

            impactSound = HenryAssets.swordHitSoundEvent ? HenryAssets.swordHitSoundEvent.index : impactSound;

            base.OnEnter();
        }

        protected override void PlayAttackAnimation()
        {
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex), playbackRateParam, duration, 0.05f);
        }
    }
}
