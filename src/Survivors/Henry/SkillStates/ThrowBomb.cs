using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // The template's bomb throw: one HenryAssets.bombProjectilePrefab lobbed along the aim ray.
    public class ThrowBomb : GenericProjectileBaseState
    {
        public static float BaseDuration = 0.65f;
        // The delay before the throw, as a fraction of the duration.
        public static float BaseDelayDuration = 0.35f * BaseDuration;

        public static float DamageCoefficient = HenryStaticValues.bombDamageCoefficient;

        public override void OnEnter()
        {
            projectilePrefab = HenryAssets.bombProjectilePrefab;
            attackSoundString = "HenryBombThrow";

            baseDuration = BaseDuration;
            baseDelayBeforeFiringProjectile = BaseDelayDuration;

            damageCoefficient = DamageCoefficient;
            force = 80f;

            recoilAmplitude = 0.1f;
            bloom = 10;

            base.OnEnter();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void PlayAnimation(float duration)
        {
            if (GetModelAnimator())
            {
                PlayAnimation("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", this.duration);
            }
        }
    }
}
