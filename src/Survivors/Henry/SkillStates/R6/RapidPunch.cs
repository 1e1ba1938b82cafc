/*
 * Defines a fast single punch that alternates hands between casts by flipping a shared punchHand
 * value on R6GearController, then passes light melee settings to BaseMeleeAttack.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EvriNia.Modules;
using EvriNia.Modules.BaseStates;
using EvriNia.Survivors.Henry.Components;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    // 좌우 번갈아 치는 빠른 주먹
    public class RapidPunch : BaseMeleeAttack
    {
        private int hand = 1; // 0 = 왼손, 1 = 오른손

        public override void OnEnter()
        {
            // 손을 주먹마다 번갈아 씀(좌-우-좌-우)
            R6GearController gear = GetComponent<R6GearController>();
            // The hand for this punch is read before the flip, so successive punches alternate;
            // without the controller every punch is right-handed.
            int firstHand = gear ? gear.punchHand : 1;
            if (gear) gear.punchHand = 1 - gear.punchHand;
            hand = firstHand;

            hitboxGroupName = "PunchGroup";

            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = 0.5f;
            procCoefficient = 0.7f;
            pushForce = 150f;
            bonusForce = Vector3.zero;

            // Timings are fractions of duration: hits register from 5% to 60%, and the next input
            // can end the state from 80%.
            baseDuration = 0.23f;
            attackStartPercentTime = 0.05f;
            attackEndPercentTime = 0.6f;
            earlyExitPercentTime = 0.8f;

            hitStopDuration = 0.02f;
            attackRecoil = 0.3f;
            hitHopVelocity = 2f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            muzzleString = "SwingCenter";
            playbackRateParam = "Punch.playbackRate";
            swingEffectPrefab = HenryAssets.fistSwingEffect;
            hitEffectPrefab = HenryAssets.fistHitImpactEffect;
            impactSound = HenryAssets.swordHitSoundEvent.index;

            base.OnEnter();

            // 휘두른 횟수만큼 미터 적립
            if (isAuthority) R6Progress.NotePunch(gameObject, false);
        }

        // 왼손/오른손 주먹 애니메이션
        protected override void PlayAttackAnimation()
        {
            PlayCrossfade("Gesture, Override", hand == 0 ? "PunchJabL" : "PunchJabR", playbackRateParam, duration, 0.04f);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // hand is synced as a single byte so other peers play the same jab side as the
            // authority.
            writer.Write((byte)hand);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            hand = reader.ReadByte();
        }
    }
}
