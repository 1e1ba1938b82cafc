/*
 * Builds charge from 0 to 1 over a time that shrinks with attack speed. Meanwhile a looping sound
 * plays and a point light on the right hand brightens. When the key is released, the authority
 * picks the next state from how long it was held. OnExit stops the sound, removes the light, and
 * resets the upper-body animation unless a punch state follows.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Wind the fist up while the key is held. Let go for the charged punch;
    // a tap gives a plain combo punch instead.
    public class GorillaCharge : BaseSkillState
    {
        public static float baseMaxCharge = 1f;

        private float maxCharge;
        private int loopSound;
        private bool full;
        private Light glow;

        public float Charge
        {
            // At attack speed 2, maxCharge is 0.5 s, so charge is 0.5 after 0.25 s.
            get { return Mathf.Clamp01(this.fixedAge / maxCharge); }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            maxCharge = baseMaxCharge / attackSpeedStat;

            base.PlayCrossfade("UpperBody, Override", "PunchCharge", 0.15f);
            loopSound = KingAudio.Play(KingAudio.ChargeLoop, gameObject, 0.5f, 0.55f, true);

            Transform hand = FindModelChild("HandR");
            if (hand)
            {
                var go = new GameObject("KingFistGlow");
                go.transform.SetParent(hand, false);
                glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.15f, 0.08f);
                glow.range = 4f;
                glow.intensity = 2f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            StartAimMode(GetAimRay(), 2f, false);
            characterBody.isSprinting = false;

            if (glow)
            {
                // The light goes from intensity 2 and range 4 at no charge to 24 and 8 at full
                // charge.
                glow.intensity = 2f + 22f * Charge;
                glow.range = 4f + 4f * Charge;
            }

            if (!full && Charge >= 1f)
            {
                // Set first so the ready cue fires only once.
                full = true;
                KingAudio.Play(KingAudio.ChargeReady, gameObject, 0.8f, 0.7f);
                KingAssets.Shake(transform.position, 0.6f, 0.12f, 20f);
            }

            // The 0.2 s tap window uses raw time, not charge, so at attack speed 1 a charged punch
            // starts with at least 0.2 charge.
            if (isAuthority && !IsKeyDownAuthority())
            {
                // A tap gives you the short version.
                if (fixedAge < 0.2f)
                    outer.SetNextState(new GorillaPunch { activatorSkillSlot = activatorSkillSlot });
                else
                    outer.SetNextState(new GorillaChargedPunch
                    {
                        charge = Charge,
                        variant = 0,
                        activatorSkillSlot = activatorSkillSlot
                    });
            }
        }

        public override void OnExit()
        {
            KingAudio.Stop(loopSound, 0.06f);
            if (glow) Destroy(glow.gameObject);
            // A following punch plays its own animation, so the layer is cleared only when leaving
            // to any other state while the machine is still alive.
            if (!outer.destroying && !(outer.nextState is GorillaChargedPunch)
                && !(outer.nextState is GorillaPunch))
            {
                PlayCrossfade("UpperBody, Override", "BufferEmpty", 0.12f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
