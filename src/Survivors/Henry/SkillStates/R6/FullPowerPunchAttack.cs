/*
 * Delivers the charged punch. The body lunges forward early in the state, and at a fraction of the
 * duration the swing sound and effect play while only the authority deals damage. The authority
 * first sorts every living enemy inside the PunchGroup hit boxes into those this blow would kill
 * after armor and those it would not. One pushing strike then hits only the survivors, and each
 * killable target gets its own zero-push strike with a mass-scaled upward blow. Both exclusions
 * write into OverlapAttack's ignored list through reflection; without that field, the single
 * strike hits everyone and the separate blows are skipped.
 */
using UnityEngine;
using EntityStates;
using RoR2;
using RoR2.Audio;
using System.Collections.Generic;
using System.Reflection;
using EvriNia.Survivors.Henry.Components;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// 풀파워 펀치 — 공격. 한 방에 죽지 않는 적은 본 타격으로 밀쳐 내고,
    /// 한 방에 죽는 적은 하나씩 따로 쳐서 질량에 맞춘 힘으로 비스듬히 위로 날린다.
    /// </summary>
    public class FullPowerPunchAttack : BaseSkillState
    {
        public static float baseDuration = 0.7f;
        /// <summary>
        /// This is a fraction of duration, not seconds: at attack speed 1 the punch lands at 0.7 ×
        /// 0.15 = 0.105 s.
        /// </summary>
        public static float fireTime = 0.15f;

        private static FieldInfo ignoredField;
        /// <summary>
        /// Set after the first lookup whether or not it succeeded, so the reflection runs once per
        /// process and the missing-field warning is logged only once.
        /// </summary>
        private static bool ignoredFieldSearched;

        private float duration;
        /// <summary>
        /// Guards the hit so the swing fires exactly once, even though FixedUpdate keeps running
        /// until duration.
        /// </summary>
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 2 the whole punch takes 0.35 s.
            duration = baseDuration / attackSpeedStat;
            StartAimMode(duration + 0.5f);
            PlayCrossfade("Gesture, Override", "PunchCharged", "Punch.playbackRate", duration, 0.05f);
            // Reported only on the authority, so clients that merely mirror this body don't repeat
            // it.
            if (isAuthority) R6Progress.NotePunch(gameObject, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // During the first 35% of the state the authority pushes the body forward at three
            // times move speed; for example, duration 0.7 and move speed 7 give 21 m/s for 0.245
            // s, about 5 m.
            if (isAuthority && characterMotor && characterDirection && fixedAge < duration * 0.35f)
            {
                characterMotor.rootMotion += characterDirection.forward * moveSpeedStat * 3f * Time.fixedDeltaTime;
            }
            if (!hasFired && fixedAge >= duration * fireTime)
            {
                hasFired = true;
                Util.PlayAttackSpeedSound("HenrySwordSwing", gameObject, attackSpeedStat);
                // The swing effect is skipped when QuietAlly is true for this body; the sound
                // above still plays.
                if (!R6AllyAppearance.QuietAlly(characterBody))
                {
                    EffectManager.SimpleMuzzleFlash(HenryAssets.fistSwingEffect, gameObject, "SwingCenter", false);
                }
                if (isAuthority)
                {
                    AddRecoil(-3f, -6f, -1.5f, 1.5f);
                    // Damage is dealt only by the authority; other clients get only the sound and
                    // effect.
                    FireAuthority();
                }
            }
            // The state ends on the authority at duration; the fire check above runs first in the
            // same step, so the punch still fires if one step jumps past both times.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void FireAuthority()
        {
            // Without the hit box group nothing is hit and no hop happens.
            HitBoxGroup group = FindHitBoxGroup("PunchGroup");
            if (!group) return;
            TeamIndex team = GetTeam();
            bool crit = RollCrit();
            // The strikes use twenty times the damage stat. The crit doubling here feeds only the
            // kill test, because the strikes carry baseDamage with isCrit instead.
            float baseDamage = damageStat * 20f;
            float critDamage = baseDamage * (crit ? 2f : 1f);

            List<HealthComponent> lethal = new List<HealthComponent>();
            List<HealthComponent> survivors = new List<HealthComponent>();
            // Targets are gathered by hand from the same boxes, using half of each box's world
            // scale as the half-extent, so they can be classified before any damage is dealt;
            // inactive hit boxes are skipped.
            foreach (HitBox hitBox in group.hitBoxes)
            {
                if (!hitBox || !hitBox.gameObject.activeInHierarchy) continue;
                Transform t = hitBox.transform;
                foreach (Collider collider in Physics.OverlapBox(t.position, t.lossyScale * 0.5f, t.rotation, LayerIndex.entityPrecise.mask))
                {
                    HurtBox h = collider.GetComponent<HurtBox>();
                    if (!h || !h.healthComponent) continue;
                    HealthComponent hc = h.healthComponent;
                    if (hc.gameObject == gameObject || !hc.alive) continue;
                    // A body with several hurt boxes, or one standing in overlapping boxes, is
                    // listed once.
                    if (lethal.Contains(hc) || survivors.Contains(hc)) continue;
                    if (!FriendlyFireManager.ShouldDirectHitProceed(hc, team)) continue;
                    // For example, damage stat 12 gives 240, or 480 on a crit; against 30 armor
                    // that is 480 × 100/130 ≈ 369, so a target with combined health of 369 or less
                    // goes to the lethal list.
                    if (hc.combinedHealth <= AfterArmor(critDamage, hc)) lethal.Add(hc);
                    else survivors.Add(hc);
                }
            }

            FieldInfo ig = GetIgnoredField();
            bool anyHit = false;

            // 본 타격: 한 방에 죽지 않는 적만 밀쳐 낸다
            OverlapAttack strike = MakeAttack(group, baseDamage, crit);
            strike.pushAwayForce = 1000f;
            // Lethal targets are excluded so that this strike and its 1000 push reach only
            // survivors; when the field is missing, the strike hits every target.
            if (ig != null) AddIgnored(strike, ig, lethal);
            if (strike.Fire()) anyHit = true;

            if (ig != null)
            {
                // The blow goes along the horizontal aim, falling back to the facing when aiming
                // nearly straight up or down. It is then tilted up by adding half a unit of up,
                // about 27 degrees above level.
                Vector3 blowDir = GetAimRay().direction;
                blowDir.y = 0f;
                if (blowDir.sqrMagnitude < 0.01f)
                    blowDir = characterDirection ? characterDirection.forward : transform.forward;
                blowDir = (blowDir.normalized + Vector3.up * 0.5f).normalized;
                // 한 방에 죽는 적은 하나씩 따로 쳐서 날린다
                foreach (HealthComponent hc in lethal)
                {
                    OverlapAttack shot = MakeAttack(group, baseDamage, crit);
                    shot.pushAwayForce = 0f;
                    // Force scales with mass so that light and heavy targets get about the same
                    // launch; a 100-mass target gets 4500.
                    shot.forceVector = blowDir * GetMass(hc) * 45f;
                    // Each shot ignores every survivor and every other lethal target, so only this
                    // one target is hit and it alone takes this force.
                    List<HealthComponent> others = new List<HealthComponent>(survivors);
                    foreach (HealthComponent hc2 in lethal) if (hc2 != hc) others.Add(hc2);
                    AddIgnored(shot, ig, others);
                    if (shot.Fire()) anyHit = true;
                }
            }

            // A small hop follows only when something was hit while the body is airborne.
            if (anyHit && characterMotor && !characterMotor.isGrounded)
            {
                SmallHop(characterMotor, 6f);
            }
        }

        /// <summary>
        /// Builds a fresh attack for each fire, so each strike has its own ignore list; the impact
        /// sound is muted when QuietAlly is true.
        /// </summary>
        private OverlapAttack MakeAttack(HitBoxGroup group, float damage, bool crit)
        {
            return new OverlapAttack
            {
                damageType = DamageTypeCombo.GenericPrimary,
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damage,
                procCoefficient = 1f,
                hitEffectPrefab = HenryAssets.fistHitImpactEffect,
                forceVector = Vector3.zero,
                hitBoxGroup = group,
                isCrit = crit,
                impactSound = R6AllyAppearance.QuietAlly(characterBody) ? NetworkSoundEventIndex.Invalid
                    : HenryAssets.swordHitSoundEvent.index,
            };
        }

        /// <summary>방어력으로 깎인 피해(증폭 방어·음수 방어 반영)</summary>
        private static float AfterArmor(float damage, HealthComponent hc)
        {
            // Positive armor reduces damage: 50 armor leaves 100/150, two thirds of it. Negative
            // armor raises it: -50 gives 2 − 100/150 ≈ 1.33 times. A missing body counts as 0
            // armor.
            float armor = hc.body ? hc.body.armor : 0f;
            if (armor >= 0f) return damage * (100f / (100f + armor));
            return damage * (2f - 100f / (100f - armor));
        }

        private static float GetMass(HealthComponent hc)
        {
            // Uses the motor's mass first, then a Rigidbody's, and 100 when neither exists or
            // there is no body.
            CharacterBody body = hc.body;
            if (body)
            {
                if (body.characterMotor) return body.characterMotor.mass;
                Rigidbody rb = body.GetComponent<Rigidbody>();
                if (rb) return rb.mass;
            }
            return 100f;
        }

        private static FieldInfo GetIgnoredField()
        {
            // Looks the field up once, including non-public instance fields, and caches the result
            // even when it is null.
            if (!ignoredFieldSearched)
            {
                ignoredFieldSearched = true;
                ignoredField = typeof(OverlapAttack).GetField("ignoredHealthComponentList",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (ignoredField == null)
                    Log.Warning("[R6] OverlapAttack.ignoredHealthComponentList 를 못 찾음 → 풀파워 펀치 날리기 연출 꺼짐");
            }
            return ignoredField;
        }

        private static void AddIgnored(OverlapAttack attack, FieldInfo field, List<HealthComponent> list)
        {
            // If the attack's list is null, nothing is added and the attack fires without
            // exclusions; entries already present are not added twice.
            List<HealthComponent> current = field.GetValue(attack) as List<HealthComponent>;
            if (current == null) return;
            foreach (HealthComponent hc in list)
            {
                if (!current.Contains(hc)) current.Add(hc);
            }
        }

        /// <summary>
        /// Until the punch has fired and 60% of the duration has passed, only PrioritySkill or
        /// higher can interrupt; after that any state can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => hasFired && fixedAge >= duration * 0.6f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }
}
