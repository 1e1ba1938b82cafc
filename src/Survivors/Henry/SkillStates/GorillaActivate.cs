/*
 * Plays a bump animation and grants a 15-second buff on the server at entry. At a fixed fraction
 * of the state it fires a one-time burst of sounds, lights, rings and camera shake from between
 * the hands. The authority then returns to the main state.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Grants the overdrive buff, then rings out with sound, light and a shockwave.
    public class GorillaActivate : BaseSkillState
    {
        public static float baseDuration = 0.47f;
        public static float clangPercent = 0.3846154f;
        private float duration;
        private bool clanged;

        public override void OnEnter()
        {
            base.OnEnter();
            // Unlike the punch states, duration is not divided by attack speed, so the burst
            // always comes at about 0.18 s.
            this.duration = baseDuration;
            base.PlayAnimation("UpperBody, Override", "GorillaBump", "Punch.playbackRate", this.duration, 0f);
            base.PlayCrossfade("Gesture, Override", "BufferEmpty", 0.05f);
            KingAudio.Play(KingAudio.Whoosh, gameObject, 0.4f, 1.1f);

            // The buff is added only where the server is active; the other instances just play the
            // effects.
            if (NetworkServer.active)
            {
                base.characterBody.AddTimedBuff(KingBuffs.gorillaOverdrive, 15f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!this.clanged && this.fixedAge >= this.duration * clangPercent)
            {
                // Set first so the burst fires only once.
                this.clanged = true;

                KingAssets.Sound("Play_loader_R_activate", gameObject, 2.5f);
                KingAudio.Play(KingAudio.HitFace, gameObject, 0.9f, 1.15f);
                KingAudio.Play(KingAudio.BodyHeavy, gameObject, 1.0f, 0.8f);
                KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.45f, 1.3f, false, 0.02f);

                Transform l = FindModelChild("HandL");
                Transform r = FindModelChild("HandR");
                // Midpoint of both hands when both exist, otherwise one unit in front of the body
                // core.
                Vector3 p = l && r ? (l.position + r.position) * 0.5f : characterBody.corePosition + characterDirection.forward;
                Vector3 fwd = characterDirection.forward;
                Color blood = new Color(1f, 0.2f, 0.12f, 1f);

                KingAssets.Local(KingAssets.redNova, p, Quaternion.identity, 1.2f);
                KingAssets.Local(KingAssets.fistImpact, p, Quaternion.LookRotation(fwd), 1.0f);

                KingMuzzleRing.At(p, Vector3.up, 0.15f, 1.4f, 0.22f, blood, 0.05f);
                KingMuzzleRing.At(p, fwd, 0.1f, 0.9f, 0.18f, blood, 0.04f);

                if (l) KingLightFade.Flash(l, Vector3.zero, blood, 30f, 8f, 0.25f);
                KingGroundRing.Spawn(characterBody.footPosition, 0.4f, 6f, 0.35f, blood, 0.12f);

                KingHitstop.Apply(GetModelAnimator(), 0.06f);
                KingAssets.Shake(transform.position, 0.8f, 0.15f, 30f);
            }

            if (this.fixedAge >= this.duration && base.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // PrioritySkill keeps ordinary skills from interrupting the whole state.
            return InterruptPriority.PrioritySkill;
        }
    }
}
