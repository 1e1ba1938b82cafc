/*
 * Adds a shield guard that is resolved on the server inside a TakeDamage hook. If the hit body is
 * guarding, the hook either cancels the hit as a parry or scales it down. A parry within 0.25 s of
 * SetGuarding(true) rejects the damage, re-fires a hitting projectile toward the attacker and
 * spawns the parry effect. After a 0.25 s coroutine it then runs a one-time horizontal cone
 * strike. Init must be called once to install the hook; guard state comes from SetGuarding.
 */
using RoR2;
using RoR2.Projectile;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
    // 방패 가드/패링(R6): 가드 중 피격 시, 가드 시작 후 0.25초 창 안이면 피해 0 + 투사체 반사 + 반격.
    //   창 밖 가드는 피해 60% 감소.
    public class R6Guard : MonoBehaviour
    {
        public bool guarding;
        float guardStartTime;               // 가드 시작 시각(피격 판정 전용)
        /// <summary>
        /// Set by the first parry of a guard and cleared by SetGuarding(true), so each guard gets
        /// one counter. Later parried hits in the same guard are still rejected and reflected.
        /// </summary>
        bool counteredThisGuard;
        /// <summary>
        /// Holds the parried attacker; CounterStrike reads it after the delay to aim the cone and
        /// then clears it.
        /// </summary>
        CharacterBody counterTarget;

        CharacterBody body;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>패링 창 안? (가드 시작 후 0.25초 이내)</summary>
        public bool InParryWindow => guarding && Time.fixedTime - guardStartTime <= 0.25f;

        /// <summary>
        /// Only a state change resets the window: calling with true while already guarding keeps
        /// the old start time. Example: a guard started at fixed time 10.00 parries a hit at 10.25
        /// but not one at 10.26.
        /// </summary>
        public void SetGuarding(bool on)
        {
            if (guarding == on) return;
            guarding = on;
            if (on)
            {
                guardStartTime = Time.fixedTime;
                counteredThisGuard = false;
            }
            if (body) body.MarkAllStatsDirty();
        }

        // 피해 처리는 서버에서만
        public static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += (orig, self, damageInfo) =>
            {
                try
                {
                    // Self-damage, hits with no attacker, zero damage and hits already rejected by
                    // other code pass through untouched. Clients skip the block because damage is
                    // resolved on the server.
                    if (NetworkServer.active && self && self.body && damageInfo != null
                        && !damageInfo.rejected && damageInfo.damage > 0f
                        && damageInfo.attacker && damageInfo.attacker != self.gameObject)
                    {
                        var guard = self.body.GetComponent<R6Guard>();
                        if (guard && guard.guarding)
                        {
                            if (guard.InParryWindow)
                            {
                                // 창 안 = 피해 0 + 투사체 반사 + 반격.
                                damageInfo.rejected = true;
                                // Reflection and counter run here, before orig, so they happen on
                                // the server even though orig then discards the rejected hit.
                                guard.TryReflect(damageInfo);
                                guard.Parry(damageInfo.attacker);
                            }
                            else
                            {
                                // Clamp01(1 - 0.6) is 0.4, so a 50 damage hit outside the window
                                // lands as 20.
                                damageInfo.damage *= Mathf.Clamp01(1f - 0.6f);
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Failures are only logged; orig below still runs, so the hit is still
                    // processed.
                    Log.Warning("[R6] 가드 피해 처리 실패: " + e.Message);
                }
                orig.Invoke(self, damageInfo);
            };
        }

        /// <summary>투사체에 맞았으면 같은 투사체를 4배 피해로 공격자 쪽에 되쏨.</summary>
        void TryReflect(DamageInfo di)
        {
            try
            {
                // When the inflictor is the attacker itself there is no separate projectile to
                // send back.
                if (!body || !di.inflictor || di.inflictor == di.attacker)
                    return;
                var pc = di.inflictor.GetComponent<ProjectileController>();
                if (!pc)
                    return;
                // A fresh copy of the catalog prefab is fired, owned by this body, with damage of
                // 4 × this body's damage, independent of the blocked hit.
                GameObject proj = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
                if (!proj)
                    return;

                // 공격자 방향으로, 없으면 조준 방향으로
                Vector3 origin = body.corePosition + body.transform.forward * 1f;
                Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                CharacterBody enemy = di.attacker ? di.attacker.GetComponent<CharacterBody>() : null;
                if (enemy && enemy.healthComponent && enemy.healthComponent.alive)
                    aim = (enemy.corePosition - origin).normalized;

                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = proj,
                    position = origin,
                    rotation = Util.QuaternionSafeLookRotation(aim),
                    owner = gameObject,
                    damage = body.damage * 4f,
                    crit = body.RollCrit(),
                    force = 800f,
                    damageColorIndex = DamageColorIndex.Default
                });
                Log.Info("[R6] 투사체 반사: " + proj.name + " -> " + (enemy ? enemy.name : "앞"));
            }
            catch (System.Exception e)
            {
                Log.Warning("[R6] 투사체 반사 실패: " + e.Message);
            }
        }

        /// <summary>패링 성공: FX 재생 후 0.25초 뒤 반격(가드당 1회).</summary>
        void Parry(GameObject attacker)
        {
            if (!body)
                return;
            Vector3 at = body.corePosition;
            // 같은 가드 동안 반격은 1회.
            if (counteredThisGuard)
                return;
            counteredThisGuard = true;
            counterTarget = attacker ? attacker.GetComponent<CharacterBody>() : null;
            Log.Info("[R6] 패링 성공 → 반격");
            R6ParryFX.Spawn(gameObject, at);
            // Unity stops this coroutine if the component or its GameObject is disabled or
            // destroyed during the delay, and then no counter happens.
            StartCoroutine(CounterAfterDelay(0.25f));
        }

        IEnumerator CounterAfterDelay(float delay)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                yield break;
            CounterStrike();
        }

        /// <summary>반격: 공격자(없으면 조준) 방향 전방 부채꼴 안 적에게 4배 피해 + 스턴.</summary>
        void CounterStrike()
        {
            Vector3 origin = body.corePosition;
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            if (counterTarget && counterTarget.healthComponent && counterTarget.healthComponent.alive)
                aim = counterTarget.corePosition - origin;
            counterTarget = null;
            // Aim is flattened so the cone test compares horizontal directions only. A target
            // directly above leaves a near-zero vector, which falls back to body forward.
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.001f)
                aim = body.transform.forward;
            aim.Normalize();

            TeamIndex myTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            var search = new SphereSearch
            {
                origin = origin,
                radius = 6f,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };

            // Only one hurt box per entity is kept, so each enemy is struck once per counter.
            foreach (var hurtBox in search.RefreshCandidates()
                         .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(myTeam))
                         .FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes())
            {
                HealthComponent targetHealth = hurtBox ? hurtBox.healthComponent : null;
                if (!targetHealth || !targetHealth.alive)
                    continue;
                Vector3 toEnemy = hurtBox.transform.position - origin;
                toEnemy.y = 0f;
                // Enemies within 1 unit horizontally are always hit. Farther ones must lie within
                // 30° of aim, a 60° wedge out to the 6 unit search radius.
                if (toEnemy.sqrMagnitude > 1f && Vector3.Angle(aim, toEnemy) > 30f)
                    continue;
                DamageInfo info = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = body.damage * 4f,
                    crit = body.RollCrit(),
                    position = hurtBox.transform.position,
                    force = toEnemy.normalized * 1500f,
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageTypeCombo.GenericSecondary
                };
                // TakeDamage alone does not trigger on-hit item effects, so the two
                // GlobalEventManager calls below run them for each target.
                targetHealth.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, targetHealth.gameObject);
                GlobalEventManager.instance.OnHitAll(info, targetHealth.gameObject);
                EffectManager.SimpleImpactEffect(HenryAssets.fistHitImpactEffect, hurtBox.transform.position, toEnemy, true);
                // 스턴 가능한 적은 1초 스턴
                var setState = targetHealth.GetComponent<SetStateOnHurt>();
                if (setState && setState.canBeStunned)
                    setState.SetStun(1f);
            }
        }
    }
}
