/*
 * Holds the character's main state and its clutch revival. KingMain adds aim-facing to normal
 * movement and, on the authority, switches to SecondHeartState whenever the trigger buff is
 * present. SecondHeartState pins the body for a kneel whose light and heartbeat speed up. It then
 * rises once, with effects and, on the server, a 40% heal and two timed buffs, and returns to main
 * after 2.75 s. Invulnerability granted on entry covers both phases.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Ground state facing the aim direction instead of the movement, which also enters
    // the Second Heart moment once its trigger buff is on.
    public class KingMain : GenericCharacterMain
    {
        public override void HandleMovements()
        {
            base.HandleMovements();
            // while aiming the king faces the camera's yaw, whatever the movement direction
            if (isAuthority && (bool)characterDirection && (bool)characterBody && characterBody.shouldAim && (bool)inputBank)
            {
                // Only the horizontal part of the aim is kept. When the aim is near vertical its
                // length falls under 0.1, and the facing set by the base call stands.
                Vector3 to = inputBank.aimDirection; to.y = 0f;
                if (to.sqrMagnitude > 0.01f) characterDirection.moveVector = to.normalized;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority switches; the server clears the trigger buff when
            // SecondHeartState enters.
            if (isAuthority && (bool)characterBody && characterBody.HasBuff(KingBuffs.secondHeartTrigger))
                outer.SetNextState(new SecondHeartState());
        }
    }

    // The clutch moment: the king kneels with a blinking chest light and a quickening
    // heartbeat; then he rises under a scarlet shockwave with Cyberpsycho and a heavy heal.
    public class SecondHeartState : BaseState
    {
        public static float kneelTime = 1.8f;
        public static float riseTime = 0.95f;

        private bool risen;
        private Components.KingBlinker chestLight;
        private Components.KingHeartbeat heart;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("FullBody, Override", "SecondHeartKneel");
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.05f);
            PlayCrossfade("UpperBody, Override", "BufferEmpty", 0.05f);

            chestLight = Components.KingBlinker.Attach(FindModelChild("Chest"),
                new Vector3(0f, 0.05f, 0.25f), new Color(1f, 0.05f, 0.05f), 8f, 3f, 2f);
            heart = Components.KingHeartbeat.Attach(gameObject);
            heart.interval = 0.7f;

            // the laugh at kneel onset: 2D on the king's own client,
            // from his position for everyone else
            if (characterBody.hasEffectiveAuthority && characterBody.isPlayerControlled)
                KingAudio.Play2D(KingAudio.PsychoLaugh, 1f, 1f, -0.22f);
            else
                KingAudio.Play(KingAudio.PsychoLaugh, gameObject, 1.0f, 1f, false, -0.22f);
            // the screen closing in around him
            if (isAuthority && characterBody.isPlayerControlled)
                Components.KingScreenFX.Darken(kneelTime + 0.25f);

            if (NetworkServer.active)
            {
                // consume the trigger and cover the vulnerable kneel with real invulnerability
                characterBody.ClearTimedBuffs(KingBuffs.secondHeartTrigger);
                // 1.8 + 0.95 = 2.75 s of invulnerability, the full length of the state.
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, kneelTime + riseTime);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if ((bool)characterMotor)
            {
                // Only horizontal speed is zeroed, so vertical motion still applies while
                // kneeling.
                characterMotor.velocity.x = 0f;
                characterMotor.velocity.z = 0f;
            }
            // the heartbeat visibly accelerates and the light climbs through the kneel
            float t = Mathf.Clamp01(fixedAge / kneelTime);
            if ((bool)chestLight) chestLight.rate = Mathf.Lerp(2f, 9f, t);
            if ((bool)heart)
            {
                heart.interval = Mathf.Lerp(0.7f, 0.22f, t);
                heart.volume = Mathf.Lerp(0.6f, 1f, t);
            }
            // risen makes Rise run once, although fixedAge stays past kneelTime through the whole
            // rise.
            if (!risen && fixedAge >= kneelTime) Rise();
            if (fixedAge >= kneelTime + riseTime && isAuthority) outer.SetNextStateToMain();
        }

        private void Rise()
        {
            risen = true;
            // The rise clip is stretched to 0.95 × 1.2 = 1.14 s, so it is still playing when main
            // resumes.
            PlayAnimation("FullBody, Override", "SecondHeartRise", "Rise.playbackRate", riseTime * 1.2f, 0f);
            // The heartbeat and blinker are removed here. OnExit removes them only if they still
            // exist, which covers an exit before the rise.
            if ((bool)heart) Destroy(heart);
            if ((bool)chestLight) Destroy(chestLight.gameObject);

            var chest = FindModelChild("Chest");
            Vector3 at = chest ? chest.position : characterBody.corePosition;

            // the game's own extra life, shock and lightning blast sounds
            KingAssets.Sound("Play_item_proc_extraLife", gameObject, 2.5f);
            KingAssets.Sound("Play_loader_R_shock", gameObject, 2.5f);
            KingAssets.Sound("Play_mage_R_lightningBlast", gameObject, 2.5f);
            KingAssets.Shake(at, 3f, 0.35f, 25f);
            KingAudio.Play(KingAudio.Blackwall, gameObject, 0.8f);
            KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.8f, 0.8f, false, 0.05f);

            KingAssets.Local(KingAssets.redNova, at, Quaternion.identity, 3f);
            if (isAuthority && characterBody.isPlayerControlled) Components.KingScreenFX.Cyberpsycho(8f);
            KingAssets.Local(KingAssets.sparks, at, Quaternion.identity, 3f);
            // the discharge: the heart loses its hold
            KingAssets.Local(KingAssets.bloodSplash, at, Quaternion.LookRotation(Vector3.up), 1.5f);
            Components.KingGroundRing.Spawn(characterBody.footPosition, 0.3f, 9f, 0.5f, new Color(1f, 0.1f, 0.08f, 1f), 0.3f);
            Components.KingGroundRing.Spawn(characterBody.footPosition, 0.3f, 5f, 0.8f, new Color(1f, 0.35f, 0.25f, 1f), 0.12f);
            Components.KingLightFade.Flash(chest, Vector3.zero, new Color(1f, 0.1f, 0.05f), 30f, 10f, 0.35f);

            if (NetworkServer.active)
            {
                // HealFraction(0.4) restores 40% of full health. Cyberpsycho lasts 8 s, the same
                // span as the authority's Cyberpsycho screen effect.
                healthComponent.HealFraction(0.4f, default);
                characterBody.AddTimedBuff(KingBuffs.secondHeartArmor, 3f);
                characterBody.AddTimedBuff(KingBuffs.cyberpsycho, 8f);
            }
        }

        public override void OnExit()
        {
            if ((bool)heart) Destroy(heart);
            if ((bool)chestLight) Destroy(chestLight.gameObject);
            // Only an exit before the rise clears FullBody; after it the rise clip is left to
            // finish.
            if (!risen) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.1f);
            base.OnExit();
        }

        /// <summary>
        /// Two steps above Death, so even a Death-priority state cannot cut the revival short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death + 2;
    }
}
