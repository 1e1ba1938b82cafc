/*
 * Sets up a two-hit pipe combo on top of BaseMeleeAttack. Every tuning field is chosen in OnEnter
 * from whether swingIndex marks the second hit, before base.OnEnter uses the fields.
 */
using UnityEngine;
using RoR2;
using EvriNia.Modules;
using EvriNia.Modules.BaseStates;
using EvriNia.Survivors.Henry.Components;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    // 쇠파이프 2타 콤보.
    public class R6PipeSwing : BaseMeleeAttack
    {
        public static float pipeHit1Damage = 2.5f;
        public static float pipeHit2Damage = 4f;
        public static float pipeHit1Duration = 1.1f;    // 1타 1.1초
        public static float pipeHit2Duration = 1.0333f; // 2타 1.0333초
        public static float pipeCooldown = 1.2f;
        public static float pipePulverizeTime = 4f;

        /// <summary>
        /// Any swingIndex of 1 or more counts as the finisher, so only the first swing uses the
        /// lighter values.
        /// </summary>
        private bool Finisher => swingIndex >= 1; // 2타

        public override void OnEnter()
        {
            hitboxGroupName = "ClassicSwordGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            // Finisher compared with the first hit: 4 vs 2.5 damage and 1500 vs 700 push, with an
            // attack window that opens at 18% of the duration instead of 38%.
            damageCoefficient = Finisher ? pipeHit2Damage : pipeHit1Damage;
            procCoefficient = 1f;
            pushForce = Finisher ? 1500f : 700f;
            bonusForce = Vector3.zero;
            baseDuration = Finisher ? pipeHit2Duration : pipeHit1Duration;
            attackStartPercentTime = Finisher ? 0.18f : 0.38f;
            attackEndPercentTime = Finisher ? 0.45f : 0.6f;
            // 이 시점 이후 다음 키 입력하면 다음 타가 이어짐
            earlyExitPercentTime = Finisher ? 0.71f : 0.76f;
            hitStopDuration = Finisher ? 0.14f : 0.08f;
            attackRecoil = Finisher ? 1.5f : 0.8f;
            hitHopVelocity = 4f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            muzzleString = Finisher ? "SwingLeft" : "SwingRight";
            playbackRateParam = "Slash.playbackRate";
            swingEffectPrefab = HenryAssets.swordSwingEffect;
            hitEffectPrefab = HenryAssets.fistHitImpactEffect;
            impactSound = HenryAssets.swordHitSoundEvent.index;

            base.OnEnter();

            R6PipeHolder mine = GetComponent<R6PipeHolder>();
            // duration is only known after base.OnEnter, so this runs after it; the holder's time
            // is set 0.2 s past the swing's end.
            if (mine) mine.pulverizeUntil = Time.time + duration + 0.2f; // 공격이 끝난 뒤 0.2초까지

            if (isAuthority)
            {
                R6Progress.NotePunch(gameObject, false);
                if (Finisher)
                {
                    GenericSkill stockSlot = skillLocator ? skillLocator.primary : null;
                    // Runs only on the authority and only for the finisher, leaving the primary
                    // slot with no stock after the second hit.
                    if (stockSlot) stockSlot.stock = 0; // 2타가 나가면 스톡을 0으로
                }
            }
        }

        // 1타/2타 휘두르기 애니메이션을 재생한다.
        protected override void PlayAttackAnimation()
        {
            // The blend time is 0.12 s for the finisher and 0.05 s for the first hit, and the clip
            // is scaled to duration through playbackRateParam.
            PlayCrossfade("Gesture, Override", Finisher ? "PipeSwing2" : "PipeSwing1", playbackRateParam, duration, Finisher ? 0.12f : 0.05f);
        }
    }
}
