/*
 * Skill state that, on the server, summons two allies beside the caster and hands control back to
 * the main state after duration. SpawnAlly is the shared summon path, also used for item spawns
 * and prefab or position overrides. Its pre-spawn callback tags each master with R6SummonedAlly
 * and rolls a random loadout before the body appears. R6SummonedAlly keeps a static list of live
 * allies that the counting, trimming and removal helpers read. On the server it clears dead
 * targets, reacquires nearby enemies and logs state on timers, and it destroys allies left behind
 * by a scene change or by a missing owner.
 */
using EntityStates;
using EvriNia.Modules.BaseStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    // 지원군 소환 스킬: 주인 곁에 분신 2기를 소환한다(소환 전 오래된 분신 정리).
    public class SummonAllies : BaseSkillState
    {
        /// <summary>
        /// Static, so changing it affects every use of this state.
        /// </summary>
        public static float duration = 0.3f;

        public override void OnEnter()
        {
            base.OnEnter();
            RoR2.Util.PlaySound("HenryRoll", gameObject);

            // Only the server spawns; clients just play the sound.
            if (NetworkServer.active)
            {
                SpawnAllies();
            }
        }

        private void SpawnAllies()
        {
            CharacterMaster owner = characterBody ? characterBody.master : null;
            if (!owner || !HenryAI.summonMasterPrefab)
            {
                Log.Warning("[R6] 지원군 소환 실패 (주인 또는 분신 프리팹 없음)");
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                // Each pass first trims the owner's allies, item allies included and only the
                // rescue ally excluded, down to at most 3 before adding one.
                R6SummonedAlly.TrimOldest(owner, 3);
                // Slots 0 and 1 out of 2 place the two allies on opposite sides of the caster.
                SpawnAlly(characterBody, i, 2, false);
            }
        }

        // 지원군(R 스킬) 또는 아이템(차원 찢기 장치 — fromItem=true)으로 분신 1기 소환.
        // 반환값 = 성공한 CharacterMaster (실패면 null). 아이템 성공 판정에 사용.
        public static CharacterMaster SpawnAlly(CharacterBody ownerBody, int slot, int slotCount, bool fromItem,
            GameObject masterPrefabOverride = null, Vector3? positionOverride = null)
        {
            // Returns null without spawning on clients, when the owner body or its master is
            // missing, or when no master prefab is available.
            if (!NetworkServer.active || !ownerBody) return null;
            CharacterMaster owner = ownerBody.master;
            GameObject masterPrefab = masterPrefabOverride ? masterPrefabOverride : HenryAI.summonMasterPrefab;
            // A rescue ally is recognised only by passing the rescue master prefab as the
            // override.
            bool zentatec = masterPrefabOverride && masterPrefabOverride == R6RescueNpc.zentatecMasterPrefab;
            if (!owner || !masterPrefab) return null;

            Vector3 forward = ownerBody.characterDirection ? ownerBody.characterDirection.forward : ownerBody.transform.forward;
            // Rotates the facing direction by 45° plus an even share of the circle per slot and
            // pushes it 5 m out: with 2 slots, slot 0 sits at 45° and slot 1 at 225°. Mathf.Max
            // keeps a slotCount of 0 from dividing by zero.
            Vector3 offset = Quaternion.AngleAxis(45f + slot * 360f / Mathf.Max(1, slotCount), Vector3.up) * forward * 5f;
            // An explicit position skips both the ring placement and the 0.5 m lift.
            Vector3 position = positionOverride ?? (ownerBody.footPosition + offset + Vector3.up * 0.5f);

            CharacterMaster ai = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = Quaternion.LookRotation(forward),
                summonerBodyObject = ownerBody.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                // 스킬 소환은 주인의 인벤토리를 복사함 (아이템 소환은 복사하지 않음).
                inventoryToCopy = fromItem ? null : owner.inventory,
                preSpawnSetupCallback = delegate (CharacterMaster m)
                {
                    // This runs before the body spawns, so the tag and the loadout are in place
                    // when the body is built.
                    R6SummonedAlly ally = m.gameObject.AddComponent<R6SummonedAlly>();
                    ally.owner = owner;
                    ally.fromItem = fromItem;
                    ally.zentatec = zentatec;
                    RandomizeLoadout(m, owner);
                },
            }.Perform();
            // A failed summon is only logged; callers detect it from the null result.
            if (!ai)
            {
                Log.Warning("[R6] 지원군 소환 실패 (MasterSummon.Perform 결과 없음)");
            }
            return ai;
        }

        // 분신 스킬 랜덤화: Primary/Utility + R6Gear1/R6Gear2 슬롯에서 각각 무작위 변형 선택.
        // 각 분신은 다른 랜덤 셋업.
        private static void RandomizeLoadout(CharacterMaster m, CharacterMaster owner)
        {
            try
            {
                GameObject bodyPrefab = m.bodyPrefab;
                if (!bodyPrefab) return;
                BodyIndex index = BodyCatalog.FindBodyIndex(bodyPrefab);
                SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
                // The loop index i is this component's position in GetComponents and is passed
                // straight to SetSkillVariant as the skill slot index.
                GenericSkill[] skills = bodyPrefab.GetComponents<GenericSkill>();
                if (!locator || skills == null) return;
                // A fresh loadout receives only the chosen slots and is applied to the master in a
                // single call.
                Loadout loadout = new Loadout();
                string picked = "";
                for (int i = 0; i < skills.Length; i++)
                {
                    GenericSkill skill = skills[i];
                    // Only primary, utility and the two slots named R6Gear1 and R6Gear2 are
                    // randomised; other slots are skipped.
                    bool slotOk = skill == locator.primary || skill == locator.utility || skill.skillName == "R6Gear1" || skill.skillName == "R6Gear2";
                    if (!slotOk || !skill.skillFamily) continue;
                    SkillFamily.Variant[] variants = skill.skillFamily.variants;
                    List<int> pool = new List<int>();
                    for (int v = 0; v < variants.Length; v++)
                    {
                        SkillDef def = variants[v].skillDef;
                        if (def && def.skillName == "R6BombJump") continue; // 점프 스킬은 뽑기에서 제외
                        pool.Add(v);
                    }
                    // A family whose only variants are R6BombJump is left unpicked.
                    if (pool.Count == 0) continue;
                    // pool holds variant indices, so pick still indexes the original variants
                    // array after exclusions: variants [A, R6BombJump, C] give pool [0, 2].
                    int pick = pool[UnityEngine.Random.Range(0, pool.Count)];
                    loadout.bodyLoadoutManager.SetSkillVariant(index, i, (uint)pick);
                    SkillDef def2 = variants[pick].skillDef;
                    picked += (def2 ? def2.skillName : "?") + " ";
                }
                // An exception anywhere above skips this call, and only a warning is logged.
                m.SetLoadoutServer(loadout);
                Log.Info("[R6] 분신 랜덤 스킬: " + picked);
            }
            catch (Exception ex)
            {
                Log.Warning("[R6] 분신 랜덤 스킬 실패 → 기본 스킬로 소환: " + ex.Message);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority advances the state machine.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

    // 소환 지원군에 붙는 보조 컴포넌트. 죽은 대상을 비우고 주변 적을 재획득함.
    // 주기적으로 현재 타겟/위치를 로그로 남김.
    public class R6SummonedAlly : MonoBehaviour
    {
        /// <summary>
        /// Every enabled instance, kept in the order it was enabled; TrimOldest relies on this
        /// order to find the oldest.
        /// </summary>
        private static readonly List<R6SummonedAlly> all = new List<R6SummonedAlly>();

        public CharacterMaster owner;
        public bool fromItem; // 아이템으로 소환된 분신(스킬 쿨다운 없음, 제한 카운트 별도)
        public bool zentatec;   // 구조 분신 — 제한·트림 대상 아님

        /// <summary>
        /// Scene name captured in Awake; a later mismatch marks the ally as left behind.
        /// </summary>
        private string sceneName;
        private CharacterMaster master;
        private RoR2.CharacterAI.BaseAI ai;
        /// <summary>
        /// Both timers start at 0, so the first server FixedUpdate acquires and logs immediately.
        /// </summary>
        private float acquireTimer;
        private float logTimer;

        public static float acquireInterval = 0.5f;
        public static float logInterval = 3f;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            ai = GetComponent<RoR2.CharacterAI.BaseAI>();
            sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        }

        private void OnEnable()
        {
            all.Add(this);
        }

        private void OnDisable()
        {
            all.Remove(this);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // Allies left over from a previous scene, or whose owner master is gone, are destroyed
            // quietly rather than killed.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != sceneName || !owner)
            {
                Remove(false);
                return;
            }

            // Runs every fixed step, while the wider search below runs only every acquireInterval
            // seconds.
            DropDeadTarget();

            acquireTimer -= Time.fixedDeltaTime;
            if (acquireTimer <= 0f)
            {
                acquireTimer = acquireInterval;
                AcquireNearbyEnemy();
            }

            logTimer -= Time.fixedDeltaTime;
            if (logTimer <= 0f)
            {
                logTimer = logInterval;
                LogState();
            }
        }

        // 현재 대상이 없거나 죽었으면 BullseyeSearch로 80m 내 가장 가까운 살아있는 적을 획득(시야 무시).
        private void AcquireNearbyEnemy()
        {
            if (!ai || !master || ai.currentEnemy == null) return;
            GameObject currentEnemy = ai.currentEnemy.gameObject;
            // A live target, or one without a HealthComponent, is kept, so only a missing or dead
            // target triggers the search; a null ai.currentEnemy has already returned above.
            if (currentEnemy)
            {
                HealthComponent currentHealth = currentEnemy.GetComponent<HealthComponent>();
                if (!currentHealth || currentHealth.alive) return;
            }

            CharacterBody body = master.GetBody();
            if (!body) return;

            // Targets the enemies of the ally's own team; a body without a TeamComponent is
            // treated as Player team.
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = body.corePosition,
                searchDirection = body.inputBank ? body.inputBank.aimDirection : body.transform.forward,
                maxDistanceFilter = 80f,
                maxAngleFilter = 360f,
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player),
                filterByLoS = false,
                filterByDistinctEntity = true,
                sortMode = BullseyeSearch.SortMode.Distance,
            };
            search.RefreshCandidates();

            foreach (HurtBox hurtBox in search.GetResults())
            {
                // Results come nearest first, so the first living hurt box wins.
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive)
                {
                    ai.currentEnemy.gameObject = hurtBox.healthComponent.gameObject;
                    ResetDriverTimer();
                    return;
                }
            }
        }

        // 분신 상태(대상·적 거리·주인 거리·스킬 드라이버·주 스킬)를 로그로 남김.
        private void LogState()
        {
            if (!ai || !master) return;
            CharacterBody body = master.GetBody();
            CharacterBody ownerBody = owner ? owner.GetBody() : null;
            GameObject enemy = (ai.currentEnemy != null) ? ai.currentEnemy.gameObject : null;

            string enemyDist = (body && enemy) ? Vector3.Distance(body.corePosition, enemy.transform.position).ToString("0") : "-";
            string leaderDist = (body && ownerBody) ? Vector3.Distance(body.corePosition, ownerBody.corePosition).ToString("0") : "-";
            RoR2.CharacterAI.AISkillDriver dominant = ai.skillDriverEvaluation.dominantSkillDriver;
            string primary = (body && body.skillLocator && body.skillLocator.primary && body.skillLocator.primary.skillDef) ? body.skillLocator.primary.skillDef.skillName : "-";
            Log.Info("[R6] 분신 " + (body ? body.GetDisplayName() : "?") + " target=" + (enemy ? enemy.name : "없음") + " enemyDist=" + enemyDist + " leaderDist=" + leaderDist + " driver=" + (dominant ? dominant.customName : "없음") + " primary=" + primary);
        }

        /// <summary>
        /// The field is found once by reflection and cached for all allies; the searched flag stops
        /// a failed lookup from repeating or logging again.
        /// </summary>
        private static FieldInfo driverTimerField;
        private static bool driverTimerSearched;

        // 스킬 드라이버 재평가 타이머를 0으로 돌려 다음 갱신에 드라이버를 즉시 다시 고르게 함.
        private void ResetDriverTimer()
        {
            if (!driverTimerSearched)
            {
                driverTimerSearched = true;
                driverTimerField = typeof(RoR2.CharacterAI.BaseAI).GetField("skillDriverUpdateTimer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (driverTimerField == null) Log.Warning("[R6] BaseAI.skillDriverUpdateTimer 못 찾음 (드라이버 즉시 재선택 생략)");
            }
            // If the field was not found, the reset is skipped and the AI keeps its usual driver
            // timing.
            if (driverTimerField != null) driverTimerField.SetValue(ai, 0f);
        }

        private void DropDeadTarget()
        {
            if (!ai || ai.currentEnemy == null) return;
            GameObject current = ai.currentEnemy.gameObject;
            if (!current) return;
            HealthComponent health = current.GetComponent<HealthComponent>();
            // A target with no HealthComponent is treated as dead and cleared.
            if (health && health.alive) return;

            ai.currentEnemy.gameObject = null;
            ResetDriverTimer();
            // After clearing, the AI's own nearest-enemy acquisition is asked to fill the gap at
            // once.
            ai.ForceAcquireNearestEnemyIfNoCurrentEnemy();
        }

        public static int CountFor(CharacterMaster owner)
        {
            int count = 0;
            foreach (R6SummonedAlly ally in all)
            {
                // Counts skill and item allies alike, leaving out only the rescue ally.
                if (ally && ally.owner == owner && !ally.zentatec) count++;
            }
            return count;
        }

        // 구조 분신 데스톤이 살아 있으면 true.
        public static bool HasZentatec(CharacterMaster owner)
        {
            foreach (R6SummonedAlly ally in all)
            {
                // Skips allies of other owners, non-rescue allies, and those whose master is gone;
                // a rescue ally whose body is missing or dead does not count.
                if (!ally || ally.owner != owner || !ally.zentatec || !ally.master) continue;
                CharacterBody body = ally.master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) return true;
            }
            return false;
        }

        // 소환 제한: 주인당 최대 keep기 유지 — 새 소환 전에 호출해 가장 오래된 분신부터 제거.
        public static void TrimOldest(CharacterMaster owner, int keep)
        {
            List<R6SummonedAlly> mine = new List<R6SummonedAlly>();
            foreach (R6SummonedAlly ally in all)
            {
                if (ally && ally.owner == owner && !ally.zentatec) mine.Add(ally);
            }
            // Removes the first Count - keep entries, oldest first: with 5 allies and keep 3,
            // indices 0 and 1 go. A negative keep acts as 0, and a Count at or below keep removes
            // nothing.
            for (int i = 0; i < mine.Count - Mathf.Max(0, keep); i++)
            {
                mine[i].Remove(true);
            }
        }

        public void Remove(bool shatter)
        {
            if (!NetworkServer.active) return;
            // Leaving the list first stops later counts and trims from seeing this ally, and
            // disabling the component stops its FixedUpdate.
            all.Remove(this);
            enabled = false;
            if (!master)
            {
                // Without a master there is no network body to clean up, so only this object is
                // destroyed.
                Destroy(gameObject);
                return;
            }
            if (shatter)
            {
                // 1마리 팡! 사라짐.
                master.TrueKill();
                return;
            }
            // The non-shatter path removes the body and master over the network without a kill.
            GameObject body = master.GetBodyObject();
            if (body) NetworkServer.Destroy(body);
            NetworkServer.Destroy(gameObject);
        }

        // 스킬로 소환된 분신인지(아이템 분신은 제외).
        public static bool IsReducedSummon(CharacterBody body)
        {
            if (!body || !body.master) return false;
            R6SummonedAlly ally = body.master.GetComponent<R6SummonedAlly>();
            // A rescue ally is not an item ally, so it also counts as a reduced summon.
            return ally && !ally.fromItem;
        }

        // 아이템으로 소환된 분신 수(차원 찢기 장치 상한 클램프용).
        public static int CountItemAlliesFor(CharacterMaster owner)
        {
            int count = 0;
            foreach (R6SummonedAlly ally in all)
            {
                if (ally && ally.owner == owner && ally.fromItem) count++;
            }
            return count;
        }

        // 장착 중지(차원 찢기 장치 인벤토리 변화 시) — 주인의 아이템 분신 전부 팡!.
        public static void RemoveItemAlliesOf(CharacterMaster owner)
        {
            // Collected first because Remove edits the list being iterated.
            List<R6SummonedAlly> mine = new List<R6SummonedAlly>();
            foreach (R6SummonedAlly ally in all)
            {
                if (ally && ally.owner == owner && ally.fromItem) mine.Add(ally);
            }
            foreach (R6SummonedAlly ally in mine)
            {
                ally.Remove(true);
            }
        }

        public static bool IsSummon(CharacterBody body)
        {
            // True for any ally tagged at spawn, whatever its source.
            return body && body.master && body.master.GetComponent<R6SummonedAlly>();
        }
    }
}
