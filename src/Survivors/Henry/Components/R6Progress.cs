/*
 * Keeps persistent unlock progress for the survivor and runs a one-time rescuable companion.
 * R6Progress binds counters in the plugin config and subscribes to global damage, death, run-end
 * and equipment events. Skill code calls its Note methods, which record the latest punch or gun
 * signal and its attacker. Damage and kills that land within the attribution window of that signal
 * are credited to it, while fist damage is buffered and flushed in batches. R6RescueNpc draws a
 * stage from the run seed and places the rescue point there if a player uses the survivor. After a
 * rescue, a one-second tick respawns the ally for each owner on every new stage.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry.SkillStates;
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
    // R6 잠금 진행도 — 게임 이벤트를 받아 세이브 파일에 누적한다.
    public static class R6Progress
    {
        /// <summary>
        /// Seconds after a NotePunch or NoteGunShot during which damage or a kill is credited to
        /// that signal; a punch at 10.0 credits a kill at 10.7 but not one at 10.9.
        /// </summary>
        public const float AttributionWindow = 0.8f;

        /// <summary>
        /// Each counter is null until Init binds it. Incrementing Value writes through the plugin's
        /// config, which is why some Note methods check for null first.
        /// </summary>
        public static ConfigEntry<int> punchKills;
        public static ConfigEntry<int> gunKills;
        public static ConfigEntry<int> dashUses;
        public static ConfigEntry<int> chargedPunchKills;
        public static ConfigEntry<int> deaths;
        public static ConfigEntry<int> gooboUses;
        public static ConfigEntry<int> swordFound;
        // 맨손(어떤 무기도 안 든 주먹) 으로 준 누적 피해 — 방치 수집.
        // 차징 펀치는 다른 클래스라 집계에서 제외한다.
        public static ConfigEntry<float> fistDamage;
        public static ConfigEntry<int> bombJumps;
        public static ConfigEntry<int> zentatecRescued;
        public static ConfigEntry<int> lowHpKills;

        /// <summary>
        /// Compared with &lt;= against the attacker's combinedHealthFraction, so exactly a quarter
        /// still counts.
        /// </summary>
        public const float LowHpFraction = 0.25f;

        /// <summary>
        /// Fist damage not yet added to fistDamage; FlushFistDamage moves it over and resets it to
        /// zero.
        /// </summary>
        private static float pendingFistDamage;
        private static float lastFistFlush;
        /// <summary>
        /// A flush happens when the buffer reaches 1000 or 5 s have passed since the last flush;
        /// hits of 300 within 5 s flush 1200 on the fourth hit.
        /// </summary>
        public const float FistFlushAmount = 1000f;
        public const float FistFlushInterval = 5f;

        /// <summary>
        /// Starting at -99 puts the first event far outside the window, so nothing is credited
        /// before a real signal.
        /// </summary>
        private static float lastPunchTime = -99f;
        private static bool lastPunchCharged;
        private static float lastGunTime = -99f;
        private static int lastGunIndex = -1;
        /// <summary>
        /// Shared by punch and gun signals, so the latest Note call of either kind decides which
        /// GameObject's damage and kills are considered.
        /// </summary>
        private static GameObject lastAttacker;

        // HUD 가 잠금 표시를 갱신할 수 있게 알림
        public static event Action onProgressChanged;

        public static void Init()
        {
            // Every entry lives in the "Progress" section with a zero default, so a fresh config
            // starts all progress at zero.
            punchKills = HenryPlugin.instance.Config.Bind("Progress", "PunchKills", 0,
                "해금 진행도: 주먹으로 처치한 수");
            gunKills = HenryPlugin.instance.Config.Bind("Progress", "GunKills", 0,
                "해금 진행도: 총 기어로 처치한 수");
            dashUses = HenryPlugin.instance.Config.Bind("Progress", "DashUses", 0,
                "해금 진행도: 대시 사용 횟수");
            chargedPunchKills = HenryPlugin.instance.Config.Bind("Progress", "ChargedPunchKills", 0,
                "해금 진행도: 차징 주먹으로 처치한 수");
            deaths = HenryPlugin.instance.Config.Bind("Progress", "Deaths", 0,
                "해금 진행도: dalvanix로 죽은 횟수");
            gooboUses = HenryPlugin.instance.Config.Bind("Progress", "GooboUses", 0,
                "해금 진행도: 구보 주니어 사용 횟수");
            swordFound = HenryPlugin.instance.Config.Bind("Progress", "ClassicSwordFound", 0,
                "해금 진행도: 클래식 검 아이템을 주웠으면 1");
            fistDamage = HenryPlugin.instance.Config.Bind("Progress", "FistDamage", 0f,
                "해금 진행도: 맨손(주먹)으로 준 누적 피해");
            bombJumps = HenryPlugin.instance.Config.Bind("Progress", "BombJumps", 0,
                "해금 진행도: 폭탄 점프 사용 횟수");
            zentatecRescued = HenryPlugin.instance.Config.Bind("Progress", "ZentatecRescued", 0,
                "해금 진행도: Commencement 의 zentatec109 를 깨웠으면 1");
            lowHpKills = HenryPlugin.instance.Config.Bind("Progress", "LowHpKills", 0,
                "해금 진행도: 체력 25% 이하일 때 처치한 수");

            // Death and damage handlers do the attribution; the run-destroy handler writes out
            // fist damage that never reached a flush threshold.
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            // 판이 끝나면 남은 맨손 피해를 파일에 반영
            Run.onRunDestroyGlobal += _ => FlushFistDamage();
            // 장비 발동(사용)을 집계한다 (구보 주니어).
            On.RoR2.EquipmentSlot.PerformEquipmentAction += EquipmentSlot_PerformEquipmentAction;
        }

        // 구보 주니어 사용 집계 — 우리 캐릭터가 실제로 발동했을 때만
        private static bool EquipmentSlot_PerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentDef)
        {
            // The original runs first so the equipment behaves normally, and its result decides
            // whether a use counts and is returned unchanged.
            bool performed = orig(self, equipmentDef);
            try
            {
                // Both defs are checked for existence before comparing, so a missing GummyClone
                // def simply never matches.
                if (performed && equipmentDef && DLC1Content.Equipment.GummyClone
                    && equipmentDef == DLC1Content.Equipment.GummyClone)
                {
                    CharacterBody body = self ? self.characterBody : null;
                    // Only the locally authoritative, player-controlled body of this survivor is
                    // counted; allies and other survivors are ignored.
                    if (body && body.hasEffectiveAuthority && body.isPlayerControlled
                        && body.bodyIndex == BodyCatalog.FindBodyIndex(HenrySurvivor.instance.bodyName))
                    {
                        gooboUses.Value++;
                        // The 25 appears only in this log text.
                        Log.Info("[R6] 구보 주니어 사용 " + gooboUses.Value + "/" + 25);
                        onProgressChanged?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the equipment result is still returned.
                Log.Warning("[R6] 구보 주니어 사용 집계 실패: " + ex.Message);
            }
            return performed;
        }

        // 주먹 공격을 했다는 신호 — 피해/킬을 이 공격에 귀속시키는 데 쓴다.
        // charged = 차징(충전) 주먹인지 — 차징은 따로 센다.
        public static void NotePunch(GameObject attacker, bool charged = false)
        {
            // All three fields are overwritten, so the newest punch replaces any earlier punch or
            // gun attacker.
            lastPunchTime = Time.time;
            lastPunchCharged = charged;
            lastAttacker = attacker;
        }

        // 클래식 검 아이템을 주운 순간 — 좌클릭 슬롯이 검으로 바뀌는 잠금.
        public static void NoteSwordFound()
        {
            // One-way flag: once it is 1 the method returns early, so the change event fires only
            // once.
            if (swordFound == null || swordFound.Value >= 1) return;
            swordFound.Value = 1;
            Log.Info("[R6] 클래식 검 아이템 획득 → 좌클릭 클래식 검 해금");
            onProgressChanged?.Invoke();
        }

        // zentatec109 를 깨움 — 캐릭터 선택 잠금 해제. 한 번 풀리면 영구.
        public static void NoteZentatecRescued()
        {
            if (zentatecRescued == null || zentatecRescued.Value >= 1) return;
            zentatecRescued.Value = 1;
            Log.Info("[R6] zentatec109 깨움 → 캐릭터 해금");
            onProgressChanged?.Invoke();
        }

        // 폭탄 점프 사용 횟수를 센다.
        public static void NoteBombJump()
        {
            // Guards against calls made before Init has bound the entry.
            if (bombJumps == null) return;
            bombJumps.Value++;
            onProgressChanged?.Invoke();
        }

        // 대시 사용 횟수를 센다.
        public static void NoteDash()
        {
            if (dashUses == null) return;
            dashUses.Value++;
            onProgressChanged?.Invoke();
        }

        // 총을 쐈다는 신호
        public static void NoteGunShot(GameObject attacker, int gearIndex)
        {
            // Mirrors NotePunch for the gun; a later shot makes damage and kills count as
            // gun-attributed.
            lastGunTime = Time.time;
            lastGunIndex = gearIndex;
            lastAttacker = attacker;
        }

        // 맨손(아무 무기/시그니처도 안 든 주먹) 피해 방치 수집
        private static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                // Attribution needs an attacker body and a bound entry; environment damage has no
                // attacker body.
                if (report == null || report.attackerBody == null || fistDamage == null) return;

                CharacterBody attacker = report.attackerBody;
                // Damage from any object other than the last signalled attacker is ignored.
                if (attacker.gameObject != lastAttacker) return;
                if (!attacker.hasEffectiveAuthority || !attacker.isPlayerControlled) return;

                float now = Time.time;
                // 주먹을 막 휘두른 중 + 총/기어 신호에 밀리지 않았을 때만
                if (now - lastPunchTime > AttributionWindow || lastPunchCharged) return;
                // A gun signal inside the window at or after the punch wins: punch 10.0, shot
                // 10.3, hit 10.5 is excluded, but shot 9.9, punch 10.0 still counts.
                if (now - lastGunTime <= AttributionWindow && lastGunTime >= lastPunchTime) return;
                // 클래식 검 장착 중이면 검 피해라 제외한다.
                if (HenrySurvivor.classicSwordSkillDef
                    && attacker.skillLocator && attacker.skillLocator.primary
                    && attacker.skillLocator.primary.skillDef == HenrySurvivor.classicSwordSkillDef) return;

                // Accumulates in memory; the interval check only runs when a new hit arrives, so a
                // trickle sits until the next hit or run end.
                pendingFistDamage += report.damageDealt;
                if (pendingFistDamage >= FistFlushAmount || now - lastFistFlush >= FistFlushInterval)
                    FlushFistDamage();
            }
            catch (Exception ex)
            {
                // A failed tally is logged and dropped, so the damage event itself is unaffected.
                Log.Warning("[R6] 맨손 피해 집계 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from the damage path and on run destroy; lastFistFlush is reset even when nothing
        /// is pending, restarting the 5 s interval.
        /// </summary>
        private static void FlushFistDamage()
        {
            lastFistFlush = Time.time;
            // With an empty buffer nothing is written and no change event fires.
            if (fistDamage == null || pendingFistDamage <= 0f) return;
            fistDamage.Value += pendingFistDamage;
            pendingFistDamage = 0f;
            onProgressChanged?.Invoke();
        }

        /// <summary>
        /// Runs three independent checks in order: the survivor's own death, a kill at low health,
        /// and a kill attributed to the last punch or gun signal.
        /// </summary>
        private static void OnCharacterDeath(DamageReport report)
        {
            if (report == null || report.victimBody == null) return;

            CharacterBody victim = report.victimBody;
            // Counts deaths only for the locally authoritative, player-controlled survivor body.
            if (victim.hasEffectiveAuthority && victim.isPlayerControlled
                && victim.bodyIndex == BodyCatalog.FindBodyIndex(HenrySurvivor.instance.bodyName))
            {
                deaths.Value++;
                onProgressChanged?.Invoke();
            }

            // Deaths without an attacker body end here, after the own-death check.
            if (report.attackerBody == null) return;
            CharacterBody attacker = report.attackerBody;

            // 체력 25% 이하에서 처치하면 그 수를 센다.
            if (lowHpKills != null && attacker.hasEffectiveAuthority && attacker.isPlayerControlled
                && attacker.bodyIndex == BodyCatalog.FindBodyIndex(HenrySurvivor.instance.bodyName)
                && attacker.healthComponent && attacker.healthComponent.alive
                && attacker.healthComponent.combinedHealthFraction <= LowHpFraction)
            {
                // The attacker must still be alive; at 20 of 100 combined health, 0.2 <= 0.25
                // counts.
                lowHpKills.Value++;
                onProgressChanged?.Invoke();
            }

            // 마지막 주먹/총 신호에 귀속되는 킬만 센다
            if (report.attackerBody.gameObject != lastAttacker) return;

            CharacterBody body = report.attackerBody;
            // Same authority and player checks as the damage path, so only the local player's
            // kills count.
            if (!body.hasEffectiveAuthority || !body.isPlayerControlled) return;

            float now = Time.time;
            // Attribution example: punch at 5.0, shot at 5.2, death at 5.5 is a gun kill because
            // the shot is newer; shot at 4.5, punch at 5.2, death at 5.5 is a punch kill because
            // the shot is outside the window.
            bool nearMelee = now - lastPunchTime <= AttributionWindow;
            // The gun wins when its signal is within the window and either no punch is near or the
            // shot came at or after the punch.
            if (now - lastGunTime <= AttributionWindow
                && (!nearMelee || lastGunTime >= lastPunchTime))
            {
                gunKills.Value++;
            }
            else if (nearMelee)
            {
                punchKills.Value++;
                // A charged punch kill raises both punchKills and chargedPunchKills.
                if (lastPunchCharged) chargedPunchKills.Value++;
            }
            else
            {
                // Kills matching neither signal change nothing and fire no event.
                return;
            }

            onProgressChanged?.Invoke();
        }
    }

    // ───────────────────────────────────────── 잠긴 동료 'zentatec109'
    // 판의 앞 스테이지 중 한 곳에 zentatec109 가 눕혀져 있고,
    // dalvanix 로 깨우면 그 뒤로 함께 다니는 동료가 된다.
    public static class R6RescueNpc
    {
        /// <summary>
        /// Localization tokens used for the prompt, the name and the chat broadcasts.
        /// </summary>
        public static readonly string PromptToken = "DALVANIX_RESCUE_ZENTATEC_PROMPT";
        public static readonly string WokeToken = "DALVANIX_RESCUE_ZENTATEC_WOKE";
        public static readonly string NameToken = "DALVANIX_RESCUE_ZENTATEC_NAME";
        public static readonly string HintToken = "DALVANIX_RESCUE_ZENTATEC_HINT";
        public static readonly string OnlyBlueToken = "DALVANIX_RESCUE_ZENTATEC_ONLYBLUE";

        public const string AvatarName = "zentatec109";
        /// <summary>
        /// RangeInt(0, 5) yields 0 to 4, matched against stageClearCount, so the companion can only
        /// appear on the first five stages.
        /// </summary>
        public const int MaxStage = 5;

        public static GameObject rescuePrefab;
        public static GameObject zentatecMasterPrefab;

        /// <summary>
        /// -1 means no draw was made (client, or before a run); stageClearCount starts at zero, so
        /// nothing is placed.
        /// </summary>
        private static int targetStage = -1;
        /// <summary>
        /// Set when the point is spawned and cleared at run start, so one run places at most one
        /// rescue point.
        /// </summary>
        private static bool placedOrRescued;
        /// <summary>
        /// Masters who woke the companion. The set lasts the whole run and drives respawns in Tick.
        /// </summary>
        private static readonly HashSet<CharacterMaster> owners = new HashSet<CharacterMaster>();
        /// <summary>
        /// Owners who already have the ally this stage; cleared at every stage begin.
        /// </summary>
        private static readonly HashSet<CharacterMaster> spawnedThisStage = new HashSet<CharacterMaster>();
        /// <summary>
        /// Counts down in fixed steps so Tick does its work about once a second.
        /// </summary>
        private static float tickTimer;
        private static float stageStartTime;

        /// <summary>
        /// If prefab building throws, no handlers are subscribed, so the companion feature stays
        /// off for the session.
        /// </summary>
        public static void Init()
        {
            try { MakePrefabs(); }
            catch (Exception ex) { Log.Error("[R6] zentatec109 동료 준비 실패: " + ex); return; }
            Run.onRunStartGlobal += OnRunStart;
            Stage.onServerStageBegin += OnServerStageBegin;
            RoR2Application.onFixedUpdate += Tick;
        }

        private static void MakePrefabs()
        {
            // (1) 살아 있는 동료 마스터 — 기존 분신 마스터를 복제해 zentatec109 로 삼는다.
            if (HenryAI.summonMasterPrefab)
            {
                // Cloned from the summon master with a suffixed name and registered as content; if
                // the source is missing, SpawnFor later returns early.
                zentatecMasterPrefab = PrefabAPI.InstantiateClone(
                    HenryAI.summonMasterPrefab, HenryAI.summonMasterPrefab.name + "Zentatec");
                Modules.Content.AddMasterPrefab(zentatecMasterPrefab);
            }
            else Log.Warning("[R6] 분신 마스터 프리팹 없음 → zentatec109 동료 안 됨");

            // (2) 눕힌 NPC — PurchaseInteraction(costType None) 이므로
            //     Interactable 스캔에 잡혀 상호작용 대상이 된다.
            GameObject root = new GameObject("R6ZentatecRescueTmp");
            // Kept inactive while assembled, so components such as R6ZentatecRescuePoint do not
            // start on the temporary object.
            root.SetActive(false);
            // A NetworkIdentity is needed for the later NetworkServer.Spawn.
            root.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            PurchaseInteraction pi = root.AddComponent<PurchaseInteraction>();
            pi.displayNameToken = NameToken;
            pi.contextToken = PromptToken;
            // No cost type and zero cost make the interaction free.
            pi.costType = CostTypeIndex.None;
            pi.cost = 0;
            pi.available = true;
            // The point stays usable after the teleporter is activated.
            pi.setUnavailableOnTeleporterActivated = false;
            GenericDisplayNameProvider gdnp = root.AddComponent<GenericDisplayNameProvider>();
            gdnp.displayToken = NameToken;
            EntityLocator loc = root.AddComponent<EntityLocator>();
            loc.entity = root;
            BoxCollider col = root.AddComponent<BoxCollider>();
            // Placeholder box; R6ZentatecRescuePoint refits it to the mesh bounds.
            col.size = new Vector3(1.6f, 0.9f, 2.2f);
            col.center = new Vector3(0f, 0.45f, 0f);
            // NPC 본체(메시를 드러누운 자세로 덧씌운다)
            root.AddComponent<R6ZentatecRescuePoint>();

            // The clone becomes the spawnable prefab, and the temporary root is then destroyed.
            rescuePrefab = PrefabAPI.InstantiateClone(root, "R6ZentatecRescuePoint");
            rescuePrefab.SetActive(true);
            UnityEngine.Object.Destroy(root);
        }

        // ---- 판의 앞 스테이지 중 zentatec109 가 있는 곳을 추첨 ----

        private static void OnRunStart(Run run)
        {
            // Per-run state is reset on every machine; the stage is drawn only on the server.
            owners.Clear();
            spawnedThisStage.Clear();
            placedOrRescued = false;
            targetStage = -1;
            if (!NetworkServer.active || !run) return;
            // The run seed is XORed with a fixed constant, so the same seed always gives the same
            // stage; the log shows it 1-based.
            ulong roll = run.seed ^ 0xDA5709u;
            targetStage = new Xoroshiro128Plus(roll).RangeInt(0, MaxStage);
            Log.Info("[R6] zentatec109 는 이번 판 스테이지 " + (targetStage + 1) + " 에 있음");
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Cleared before any checks, so Tick's respawn and its 2 s delay work on every stage,
            // not just the target one.
            spawnedThisStage.Clear();
            stageStartTime = Time.time;
            try
            {
                Run run = Run.instance;
                // 무한 탑은 스테이지가 무한이라 추첨과 맞지 않는다 — 제외
                if (!run || run is InfiniteTowerRun) return;
                // A target of 2 matches the third stage, after two clears.
                if (placedOrRescued || run.stageClearCount != targetStage) return;
                SceneDef scene = SceneCatalog.mostRecentSceneDef;
                // Only regular stage scenes qualify.
                if (!scene || scene.sceneType != SceneType.Stage) return;
                if (!AnyBluePlayer()) return; // 다른 캐릭터만의 판이면 눕히지 않는다
                PlaceRescue();
            }
            catch (Exception ex) { Log.Warning("[R6] zentatec109 눕히기 실패: " + ex); }
        }

        private static bool AnyBluePlayer()
        {
            // Players are matched by body prefab name against the survivor's prefab.
            if (HenrySurvivor.instance == null) return false;
            GameObject prefab = HenrySurvivor.instance.bodyPrefab;
            for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
            {
                PlayerCharacterMasterController pcmc = PlayerCharacterMasterController.instances[i];
                CharacterMaster m = pcmc ? pcmc.master : null;
                if (m && m.bodyPrefab && m.bodyPrefab.name == prefab.name) return true;
            }
            return false;
        }

        private static void PlaceRescue()
        {
            if (!rescuePrefab) return;
            SceneInfo si = SceneInfo.instance;
            NodeGraph graph = si ? si.groundNodes : null;
            if (!graph) { Log.Warning("[R6] 땅 노드 없음 → zentatec109 생략"); return; }

            // Only active ground nodes usable by a human-sized hull are candidates.
            var nodes = graph.GetActiveNodesForHullMask(HullMask.Human);
            if (nodes == null || nodes.Count == 0) return;
            // Seeded from the stage RNG, so placement follows the run's randomness; taking a value
            // advances stageRng.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
            Vector3 pos = Vector3.zero;
            bool found = false;
            // Tries up to ten random nodes until one yields a position.
            for (int attempt = 0; attempt < 10 && !found; attempt++)
            {
                var node = nodes[rng.RangeInt(0, nodes.Count)];
                found = graph.GetNodePosition(node, out pos);
            }
            // On failure placedOrRescued stays false and nothing is spawned.
            if (!found) return; // 좋은 자리를 못 찾으면 조용히 미룬다
            float yaw = rng.RangeFloat(0f, 360f);
            GameObject go = UnityEngine.Object.Instantiate(rescuePrefab, pos,
                Quaternion.Euler(0f, yaw, 0f));
            // Spawned on the network, then flagged so this run places no second point.
            NetworkServer.Spawn(go);
            placedOrRescued = true;
            Log.Info("[R6] zentatec109 눕힘: " + pos);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = HintToken });
        }

        // ---- 깨우기 (서버) — dalvanix 만 동료로 데려가는 길 ----

        public static void Rescue(CharacterMaster owner, Vector3 position)
        {
            // Server only. The owner is recorded for later stages and marked as spawned now, so
            // Tick adds no second ally this stage.
            if (!NetworkServer.active || !owner) return;
            owners.Add(owner);
            spawnedThisStage.Add(owner);
            SpawnFor(owner, position);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = WokeToken });
        }

        private static void SpawnFor(CharacterMaster owner, Vector3? position)
        {
            CharacterBody body = owner ? owner.GetBody() : null;
            // Needs a living body for the owner and the cloned master prefab.
            if (!body || !zentatecMasterPrefab) return;
            SkillStates.R6.SummonAllies.SpawnAlly(body, 0, 1, false, zentatecMasterPrefab, position);
        }

        // ---- 새 스테이지마다 동료로 다시 나타난다 ----

        private static void Tick()
        {
            // Does nothing on clients or before any rescue.
            if (!NetworkServer.active || owners.Count == 0) return;
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f) return;
            // Throttles the rest of Tick to once per second.
            tickTimer = 1f;
            // 스테이지 시작 직후 2초는 기다린다
            if (Time.time - stageStartTime < 2f) return;

            // Created only when needed; removal waits until after the loop because a HashSet
            // cannot change during foreach.
            List<CharacterMaster> remove = null;
            foreach (CharacterMaster owner in owners)
            {
                // Destroyed masters compare false and are dropped from owners.
                if (!owner) { (remove ?? (remove = new List<CharacterMaster>())).Add(owner); continue; }
                if (spawnedThisStage.Contains(owner)) continue;
                CharacterBody body = owner.GetBody();
                // Owners without a living body are skipped and retried on the next tick.
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                // 이미 살아 있으면 이중 생성하지 않는다
                if (SkillStates.R6.R6SummonedAlly.HasZentatec(owner)) { spawnedThisStage.Add(owner); continue; }
                SpawnFor(owner, null);
                // Marked after spawning, so each owner gets one ally per stage.
                spawnedThisStage.Add(owner);
            }
            if (remove != null)
                foreach (CharacterMaster m in remove) owners.Remove(m);
        }

        // ---- 외모: 캐릭터 모델 기준으로 본 메시 렌더러의 행렬 ----
        public static Matrix4x4 BodyMeshMatrix()
        {
            // Returns the skinned mesh's transform relative to the model root, rescaled by the
            // root's scale; with a root at (5,0,0), scale 2 and the mesh at world (5,2,0), the
            // translation is (0,2,0).
            GameObject cmo = HenrySurvivor.instance != null ? HenrySurvivor.instance.characterModelObject : null;
            if (!cmo) return Matrix4x4.identity;
            Transform bi = cmo.transform;
            ChildLocator loc = cmo.GetComponent<ChildLocator>();
            // Uses the "Model" child from the ChildLocator when present, otherwise the first
            // SkinnedMeshRenderer, including inactive ones.
            Transform sourcePivot = loc ? loc.FindChild("Model") : null;
            SkinnedMeshRenderer smr = sourcePivot
                ? sourcePivot.GetComponent<SkinnedMeshRenderer>()
                : cmo.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Without a renderer the identity matrix is returned, so the visual uses no offset.
            if (!smr) return Matrix4x4.identity;
            // 원본 프리팹의 위치/회전/크기를 순서대로 연결한다
            Matrix4x4 figure = Matrix4x4.Scale(bi.lossyScale) * bi.worldToLocalMatrix
                               * smr.transform.localToWorldMatrix;
            return figure;
        }
    }
}
