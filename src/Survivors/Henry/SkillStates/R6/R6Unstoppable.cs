/*
 * Runs a roar skill. The server grants a timed buff and cleanses status; the authority freezes
 * movement and parks the Weapon state machine in R6UnstoppableLock. At roarImpactTime a single
 * ground blast is fired in front of the feet. A static TakeDamage hook, installed by Init, strips
 * force and a set of damage-type bits from every hit on a body that has the buff, whatever state
 * that body is in.
 */
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    // 언스토퍼블 — 포효하는 동안 몸 전체 애니메이션을 차지하고(무기 상태기 잠금 + 이동 정지),
    // 버프가 유지되는 동안 밀림과 스턴을 무시하며, 포효 도중 발 앞 바닥을 넓게 내려친다.
    public class R6Unstoppable : BaseSkillState
    {
        public const string RoarAnim = "UnstoppableRoar";

        // 언스토퍼블 버프 유효한 동안의 수치(이동 +40% / 피해 +30%)
        public static float unstoppableDuration = 6f;
        public static float unstoppableCooldown = 18f;
        public static float unstoppableMoveBonus = 0.4f;
        public static float unstoppableDamageBonus = 0.3f;
        public static float roarDuration = 1.8667f;      // 몸 전체 애니메이션
        public static float roarImpactTime = 1.2667f;    // 바닥 치는 시점
        public static float slamDamage = 5f;
        public static float slamRadius = 9f;
        public static float slamForwardOffset = 1f;      // 바닥 치기 중심을 몸 앞으로 조금 보냄
        private bool slammed;
        private static GameObject slamEffect;

        // 언스토퍼블 동안 무시하는 피해 종류 비트
        private const DamageType StunTypes = (DamageType)16777504u;

        public override void OnEnter()
        {
            base.OnEnter();
            // ClearTimedBuffs runs first so a recast restarts the buff instead of adding a second
            // copy; the buff lasts roarDuration + unstoppableDuration, about 7.87 s, so the full 6
            // s remain after the roar.
            if (NetworkServer.active && characterBody && HenryBuffs.unstoppableBuff)
            {
                characterBody.ClearTimedBuffs(HenryBuffs.unstoppableBuff);
                characterBody.AddTimedBuff(HenryBuffs.unstoppableBuff, roarDuration + unstoppableDuration);
                // 걸려 있는 스턴 등 정화
                SetStateOnHurt shot = GetComponent<SetStateOnHurt>();
                if (shot) shot.Cleanse();
            }
            if (isAuthority)
            {
                StopMoving();
                // 몸 애니메이션 중엔 Weapon 상태기를 잠금
                EntityStateMachine weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                // The lock's duration equals the roar's, so the Weapon machine frees itself at
                // about the same time this state ends.
                if (weaponMachine) weaponMachine.SetInterruptState(new R6UnstoppableLock { lockDuration = roarDuration }, InterruptPriority.PrioritySkill);
            }
            PlayAnimation("FullBody, Override", RoarAnim);
            Util.PlaySound("HenryRoll", gameObject);
        }

        // 포효 중엔 이동 금지(입력 무시)
        private void StopMoving()
        {
            if (!characterMotor) return;
            characterMotor.moveDirection = Vector3.zero;
            Vector3 v = characterMotor.velocity;
            // Horizontal speed is zeroed and downward speed is kept, so the body can still fall
            // but cannot rise or slide.
            characterMotor.velocity = new Vector3(0f, Mathf.Min(v.y, 0f), 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) StopMoving();
            // slammed is set on every peer so this check passes only once, but only the authority
            // fires the blast.
            if (!slammed && fixedAge >= roarImpactTime)
            {
                slammed = true;
                if (isAuthority) Slam();
            }
            if (isAuthority && fixedAge >= roarDuration) outer.SetNextStateToMain();
        }

        // 몸 앞쪽 바닥을 넓게 내려침
        private void Slam()
        {
            Vector3 fwd = characterDirection ? characterDirection.forward : transform.forward;
            fwd.y = 0f;
            // A facing with no horizontal part falls back to world forward, so Normalize never
            // gets a zero vector.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 at = characterBody.footPosition + fwd * slamForwardOffset;
            try
            {
                // With no falloff, every target inside the 9-unit radius takes the full damageStat
                // × 5.
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = at,
                    radius = slamRadius,
                    baseDamage = damageStat * slamDamage,
                    baseForce = 1200f,
                    bonusForce = Vector3.up * 900f,
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    damageType = DamageTypeCombo.GenericSpecial,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    damageColorIndex = DamageColorIndex.Default
                }.Fire();
            }
            catch (System.Exception ex)
            {
                Log.Warning("[R6] 언스토퍼블 바닥 치기 피해 실패: " + ex.Message);
            }
            try
            {
                // The effect prefab is loaded once and cached statically; damage and effect sit in
                // separate try blocks so a failure in one does not skip the other.
                if (!slamEffect) slamEffect = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
                if (slamEffect) EffectManager.SpawnEffect(slamEffect, new EffectData { origin = at, scale = slamRadius }, true);
            }
            catch (System.Exception ex)
            {
                Log.Warning("[R6] 언스토퍼블 바닥 치기 효과 실패: " + ex.Message);
            }
        }

        public override void OnExit()
        {
            // Returns the full-body layer to BufferEmpty whether the roar finished or was
            // interrupted.
            PlayAnimation("FullBody, Override", "BufferEmpty");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        // 버프 중에는 밀리지 않음 — 피해를 받을 때 force(밀기)를 지움
        public static void Init()
        {
            // Must be called once at setup; each call adds another subscription to the hook.
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                // The adjustment runs only on the server, and orig is called afterwards even if it
                // throws, so the hit itself is never dropped.
                if (NetworkServer.active && self && self.body && damageInfo != null
                    && HenryBuffs.unstoppableBuff && self.body.HasBuff(HenryBuffs.unstoppableBuff))
                {
                    damageInfo.force = Vector3.zero;
                    // Zero force together with canRejectForce removes knockback; the StunTypes
                    // bits are then cleared from the damage type, and other bits are left intact.
                    damageInfo.canRejectForce = true;
                    // 무시할 피해 종류 비트 제거
                    damageInfo.damageType.damageType &= ~StunTypes;
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning("[R6] 언스토퍼블 면역 처리 실패: " + ex.Message);
            }
            orig(self, damageInfo);
        }
    }

    // 몸 애니메이션(언스토퍼블 포효) 중 무기 상태기 고정. 지속시간이 끝나면 복귀.
    public class R6UnstoppableLock : BaseState
    {
        /// <summary>
        /// Defaults to the same value as roarDuration; R6Unstoppable also sets it when it installs
        /// the lock.
        /// </summary>
        public float lockDuration = 1.8667f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The lock only waits; with a PrioritySkill minimum, only states of skill priority or
            // higher can interrupt it.
            if (isAuthority && fixedAge >= lockDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
