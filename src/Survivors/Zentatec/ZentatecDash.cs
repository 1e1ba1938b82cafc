/*
 * Runs the two Q dash states: a side or back dash and a front charge that ends in a punch.
 * ZentatecQDash starts them through SetInterruptState. The side dash turns the flat aim by
 * relativeAngle and holds a fixed velocity for a set time. The front charge slides along the aim
 * until it lands a hit or runs out of time, then punches in place for a short window. Both states
 * steer by AimFlat and play on the shared full-body layer, and each clears that layer when it
 * leaves.
 */
using EntityStates;
using UnityEngine;
using RoR2;
using UnityEngine.Networking;
using EvriNia.Survivors.Henry;

namespace EvriNia.Survivors.Zentatec
{
    // Zentatec 대쉬 — Q의 갈래(앞 들이받기 / 좌·우·후 빠른 대쉬) 상태들.

    // 대쉬 공용 헬퍼 — Stud 상수, 에임, 대시 전용 풀바디 레이어
    public static class ZentatecDashUtil
    {
        public const float Stud = 0.36f;
        /// <summary>
        /// Both dash states play their dash clips on this layer and crossfade it back to
        /// "BufferEmpty" to clear it.
        /// </summary>
        public const string FullBodyLayer = "FullBody, Override";

        // 수평 에임 — InputBank 조준, 없으면 몸의 정면
        public static Vector3 AimFlat(InputBankTest inputBank, Transform fallback)
        {
            // A missing or destroyed InputBankTest tests false, so the body's forward is used
            // instead.
            Vector3 v = inputBank ? inputBank.aimDirection : fallback.forward;
            v.y = 0f;
            // Aiming almost straight up or down leaves a near-zero flat vector, so it falls back
            // to the body forward, flattened again because that forward may tilt.
            if (v.sqrMagnitude < 0.0001f) v = fallback.forward;
            v.y = 0f;
            // Unity's normalized returns the zero vector when the length is too small, so a
            // vertical fallback forward gives no direction.
            return v.normalized;
        }
    }

    // 좌·우·후면 대쉬 (relativeAngle: +우 / −좌).
    // Q 판정(ZentatecQDash)이 ESM 인터럽트한다.
    public class ZentatecSideDashState : BaseState
    {
        /// <summary>
        /// The dash speed is distance / duration, which is 6.3 / 0.2 = 31.5 units per second held
        /// for 0.2 s, or about 6.3 units covered.
        /// </summary>
        public static float distance = 6.3f;
        public static float duration = 0.2f;
        /// <summary>
        /// Signed yaw offset from the flat aim, in degrees around world up. It must be set before
        /// the state enters, and it reaches remote copies through OnSerialize.
        /// </summary>
        public float relativeAngle;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody) characterBody.isSprinting = false;
            if (characterMotor) characterMotor.velocity.y = 0f;
            Util.PlaySound("HenryRoll", gameObject);
            PlayCrossfade(ZentatecDashUtil.FullBodyLayer, AnimName(relativeAngle), 0.05f);
        }

        // 후면은 DashBack, 좌·우는 각 방향 대쉬
        public static string AnimName(float angle) =>
            Mathf.Abs(angle) >= 135f ? "DashBack" : (angle > 0f ? "DashRight" : "DashLeft");

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                // The aim is read again each tick, so turning the camera mid-dash bends the path.
                // With relativeAngle 90 the dash runs at right angles to the aim.
                Vector3 dir = Quaternion.AngleAxis(relativeAngle, Vector3.up) * ZentatecDashUtil.AimFlat(inputBank, transform);
                // The velocity is overwritten each tick with y = 0, so the body does not fall
                // during the dash.
                characterMotor.velocity = dir * (distance / duration);
            }
            // Only the authority ends the state. Other copies follow the network state machine.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Keeps 20% of the momentum on exit, so 31.5 drops to 6.3 units per second instead of
            // stopping dead.
            if (characterMotor) characterMotor.velocity *= 0.2f;
            // 대시가 걸친 풀바디 레이어를 비운다
            PlayCrossfade(ZentatecDashUtil.FullBodyLayer, "BufferEmpty", 0.15f);
            base.OnExit();
        }

        /// <summary>
        /// Only interrupts of PrioritySkill or higher can cut the dash short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order must match OnDeserialize, which reads one float back.
            writer.Write(relativeAngle);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            relativeAngle = reader.ReadSingle();
        }
    }

    // 앞 들이받기 — 조준 방향으로 미끄러지다 적에 닿거나 시간이 다 되면 펀치
    public class ZentatecFrontDashState : BaseState
    {
        /// <summary>
        /// The slide speed is 9 / 0.35, which is about 25.7 units per second.
        /// </summary>
        public static float distance = 9f;
        public static float slideDuration = 0.35f;
        public static float punchDuration = 0.3f;
        /// <summary>
        /// Multiplied by damageStat to give the punch damage.
        /// </summary>
        public static float FrontPunchDamage = 3f;
        /// <summary>
        /// A first-half hit pushes the target 2600 along the aim plus 1400 upward. A later hit gets
        /// only stunForce along the aim.
        /// </summary>
        public static float launchForce = 2600f;
        public static float launchUpForce = 1400f;
        public static float stunForce = 400f;

        private bool punched;
        /// <summary>
        /// fixedAge at the moment of the punch. The punch phase measures its timing from here.
        /// </summary>
        private float punchTime;
        /// <summary>
        /// Set only by a first-half hit, and it skips the extra hit window after the punch.
        /// </summary>
        private bool hitInFirstHalf;
        private OverlapAttack attack;
        private HitBoxGroup hitBoxGroup;
        /// <summary>
        /// Reused for every Fire and cleared before each one.
        /// </summary>
        private readonly System.Collections.Generic.List<HurtBox> hits = new System.Collections.Generic.List<HurtBox>();

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody) characterBody.isSprinting = false;
            if (characterMotor) characterMotor.velocity.y = 0f;
            // Without a "PunchGroup", TryHit always returns false, so the dash still punches on
            // timeout but deals no damage.
            hitBoxGroup = FindHitBoxGroup("PunchGroup");
            PlayCrossfade(ZentatecDashUtil.FullBodyLayer, "DashFront", 0.05f);
            Util.PlaySound("HenryRoll", gameObject);
            StartAimMode(1f, false);
        }

        // 수평 조준 방향
        private Vector3 Dir => ZentatecDashUtil.AimFlat(inputBank, transform);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Refreshed each tick so the body stays in aim mode for the whole state.
            if (characterBody) characterBody.SetAimTimer(1f);

            if (!punched)
            {
                // 매 프레임 조준 방향을 읽어 몸을 돌리고 미끄러진다
                Vector3 aim0 = Dir;
                if (characterDirection) characterDirection.forward = aim0;

                if (characterMotor)
                    characterMotor.velocity = aim0 * (distance / slideDuration);   // moveVector 무시

                if (isAuthority)
                {
                    // 대시 전반부에 맞히면 띄우기, 후반부는 스턴 넉백
                    bool firstHalf = fixedAge < slideDuration * 0.5f;
                    // Punches on the first tick that lands a hit, or once 0.35 s pass. The first
                    // half ends at 0.175 s.
                    if (TryHit(firstHalf) || fixedAge >= slideDuration) Punch(firstHalf);
                }
                else if (fixedAge >= slideDuration) Punch(false);                  // authority가 아니면 계획 시간으로
                // Ends the tick here during the slide, so the punch-phase code runs only after
                // Punch.
                return;
            }

            // 펀치 중 — 미끄러짐 정지
            if (characterMotor) characterMotor.velocity = Vector3.zero;

            // 전반부에 못 맞혔으면 펀치 직후 잠깐 추가 판정
            if (isAuthority && !hitInFirstHalf && fixedAge - punchTime < punchDuration * 0.4f) TryHit(false);

            // Before this, without a first-half hit, the code keeps testing for hits during the
            // first 0.12 s of the punch (0.4 × 0.3). The state ends 0.3 s after the punch.
            if (isAuthority && fixedAge - punchTime >= punchDuration) outer.SetNextStateToMain();
        }

        // OverlapAttack은 상태당 한 번 만들고 힘 벡터만 갈아 끼운다
        private bool TryHit(bool firstHalf)
        {
            if (!hitBoxGroup) return false;
            // Built once on first use, so damage and crit are fixed at that moment. Reusing one
            // OverlapAttack means a target it already hit is not hit again.
            if (attack == null)
            {
                attack = new OverlapAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    damage = damageStat * FrontPunchDamage,
                    procCoefficient = 1f,
                    hitBoxGroup = hitBoxGroup,
                    isCrit = RollCrit(),
                    damageType = DamageType.Stun1s,
                    hitEffectPrefab = HenryAssets.fistHitImpactEffect,
                    impactSound = HenryAssets.swordHitSoundEvent.index
                };
            }
            Vector3 dir = Dir;
            // Only the force changes between calls. The first half launches, and later hits stun
            // with a small push.
            attack.forceVector = firstHalf ? dir * launchForce + Vector3.up * launchUpForce : dir * stunForce;
            attack.pushAwayForce = 0f;
            hits.Clear();
            bool hit = attack.Fire(hits);
            if (hit && firstHalf) hitInFirstHalf = true;
            return hit;
        }

        private void Punch(bool firstHalf)
        {
            // Blocks a second punch if a hit and the timeout land on the same path more than once.
            if (punched) return;
            punched = true;
            punchTime = fixedAge;
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            PlayCrossfade(ZentatecDashUtil.FullBodyLayer, "BufferEmpty", 0.06f);
            // The playback-rate parameter scales PunchJabR to fit punchDuration.
            PlayCrossfade("Gesture, Override", "PunchJabR", "Punch.playbackRate", punchDuration, 0.04f);
            Util.PlaySound("HenrySwordSwing", gameObject);
            if (HenryAssets.fistSwingEffect)
                EffectManager.SimpleMuzzleFlash(HenryAssets.fistSwingEffect, gameObject, "SwingCenter", false);
        }

        public override void OnExit()
        {
            // Punch already cleared the full-body layer, so this runs only when the state leaves
            // mid-slide.
            if (!punched) PlayCrossfade(ZentatecDashUtil.FullBodyLayer, "BufferEmpty", 0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
