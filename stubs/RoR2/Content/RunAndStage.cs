// Stand-in for RoR2's application, run, stage (the first with its upright walls), scenes and difficulties: one local host playing one run.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RoR2.Achievements;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Boot hooks the engine loop to the static update events once, loads content and achievements,
    /// signs in a saved or default local profile when none is signed in, and then raises onStart
    /// and then onLoad. Run.Begin replaces any current run, turns on both server and client, and
    /// draws each random stream from the seed in a fixed order, so reordering those lines changes
    /// every stream for the same seed. It then builds the stage in code, seeding stageRng anew each
    /// time. Advancing clears the stage and builds the next one before respawning the kept player
    /// masters. Destroying the run ends the stage and turns networking off.
    /// </summary>
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static event Action onLoad;
        public static event Action onStart;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;
        public static event Action onShutDown;
        public static bool loadFinished { get; private set; }
        /// <summary>
        /// Always true here, whereas the game computes it from the network session and the local
        /// users.
        /// </summary>
        public static bool isInSinglePlayer => true;
        public static bool isModded = true;
        public static readonly Stopwatch stopwatch = Stopwatch.StartNew();
        public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);
        private static bool wired;

        // The stand-in's start of the game: content, achievements, the local user, then onLoad.
        public static void Boot()
        {
            if (!instance)
            {
                var go = new GameObject("RoR2Application");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<RoR2Application>();
                go.AddComponent<Console>();
                go.AddComponent<MusicController>();
                RoR2.Networking.NetworkManagerSystem.Ensure();
            }
            if (!wired)
            {
                wired = true;
                EngineLoop.onUpdate += () => onUpdate?.Invoke();
                EngineLoop.onFixedUpdate += () => onFixedUpdate?.Invoke();
            }
            HostContent.RegisterResolvers();
            ContentManager.LoadContent();
            AchievementManager.RegisterAll();
            if (!LocalUserManager.isAnyUserSignedIn)
            {
                UserProfile.LoadDefaultProfile();
                // the local profile saved under the game folder, or a new one made from the default
                var profile = UserProfile.Load("LocalPlayer") ?? new UserProfile(UserProfile.defaultProfile) { name = "Local player", fileName = "LocalPlayer", canSave = true };
                LocalUserManager.AddMainUser(profile);
            }
            loadFinished = true;
            onStart?.Invoke();
            onLoad?.Invoke();
        }

        protected void Awake()
        {
            if (!instance) instance = this;
        }

        protected void LateUpdate() => onLateUpdate?.Invoke();

        protected void OnDestroy()
        {
            if (instance == this) onShutDown?.Invoke();
        }
    }

    public class Xoroshiro128Plus
    {
        private ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            ResetSeed(seed);
        }

        public Xoroshiro128Plus(Xoroshiro128Plus other)
        {
            s0 = other.s0;
            s1 = other.s1;
        }

        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            s0 = SplitMix(ref x);
            s1 = SplitMix(ref x);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, r = a + b;
                b ^= a;
                s0 = Rotl(a, 55) ^ b ^ (b << 14);
                s1 = Rotl(b, 36);
                return r;
            }
        }
        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);
        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;
        public int RangeInt(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    public enum SceneType
    {
        Invalid = -1,
        Menu,
        Stage,
        Cutscene,
        Intermission,
        UntitledStageBefore,
    }

    public class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string cachedName;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public string nameToken;
        public string subtitleToken;
        public string loreToken;
        public bool isOfflineScene;
        public bool shouldIncludeInLogbook = true;
        public bool blockOrbitalSkills;
        public bool suppressPlayerEntry;
        public bool isFinalStage;
        public Texture previewTexture;
        public SceneDef[] destinations = new SceneDef[0];
    }

    public static class SceneCatalog
    {
        private static SceneDef[] defs = new SceneDef[0];
        private static SceneDef current;
        public static event Action<SceneDef> onMostRecentSceneDefChanged;

        public static SceneDef mostRecentSceneDef
        {
            get => current;
            set
            {
                current = value;
                onMostRecentSceneDefChanged?.Invoke(value);
            }
        }

        internal static void Load(IEnumerable<SceneDef> items)
        {
            defs = Catalogs.Unique(items);
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].sceneDefIndex = (SceneIndex)i;
                if (string.IsNullOrEmpty(defs[i].cachedName)) defs[i].cachedName = defs[i].name;
            }
        }
        public static SceneDef FindSceneDef(string sceneName) => defs.FirstOrDefault(d => d.cachedName == sceneName);
    }

    public enum DifficultyIndex
    {
        Invalid = -1,
        Easy,
        Normal,
        Hard,
        Eclipse1,
        Eclipse2,
        Eclipse3,
        Eclipse4,
        Eclipse5,
        Eclipse6,
        Eclipse7,
        Eclipse8,
        Count,
    }

    public class DifficultyDef
    {
        public float scalingValue;
        public string descriptionToken;
        public string nameToken;
        public string serverTag;
        public Color color;
        public bool countsAsHardMode;
        public Sprite iconSprite;

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
            this.countsAsHardMode = countsAsHardMode;
        }
    }

    public static class DifficultyCatalog
    {
        private static readonly List<DifficultyDef> defs = new List<DifficultyDef>
        {
            new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", null, "DIFFICULTY_EASY_DESCRIPTION", Color.green, "dr", false),
            new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", null, "DIFFICULTY_NORMAL_DESCRIPTION", Color.yellow, "rs", false),
            new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", null, "DIFFICULTY_HARD_DESCRIPTION", Color.red, "mn", true),
        };

        static DifficultyCatalog()
        {
            for (int i = 1; i <= 8; i++)
                defs.Add(new DifficultyDef(3f, "ECLIPSE_" + i + "_NAME", null, "ECLIPSE_" + i + "_DESCRIPTION", Color.magenta, "e" + i, true));
        }
        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) =>
            (int)difficultyIndex >= 0 && (int)difficultyIndex < defs.Count ? defs[(int)difficultyIndex] : null;
    }

    /// <summary>
    /// Difficulty and starting money are plain fields here; the game's RuleBook derives them from
    /// its rule choices.
    /// </summary>
    public class RuleBook
    {
        public DifficultyIndex difficulty = DifficultyIndex.Normal;
        public DifficultyIndex FindDifficulty() => difficulty;
        public uint startingMoney = 15;
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        public float runStopwatchValue;
        public SceneDef[] sceneDefs = new SceneDef[0];

        public static RunReport Generate(Run run, GameEndingDef gameEnding) => new RunReport
        {
            gameEnding = gameEnding,
            ruleBook = new RuleBook { difficulty = run.selectedDifficulty },
            seed = run.seed,
            runStopwatchValue = run.GetRunStopwatch(),
            sceneDefs = run.visitedScenes.ToArray(),
        };
    }

    public class Run : MonoBehaviour
    {
        public struct RunStopwatch
        {
            public float offsetFromFixedTime;
            public bool isPaused;
        }

        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run, GameEndingDef> onRunAmbientLevelUp;

        public int stageClearCount;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public ulong seed;
        public Xoroshiro128Plus runRNG;
        public Xoroshiro128Plus nextStageRng;
        public Xoroshiro128Plus stageRngGenerator;
        public Xoroshiro128Plus stageRng;
        public Xoroshiro128Plus bossRewardRng;
        public Xoroshiro128Plus treasureRng;
        public Xoroshiro128Plus spawnRng;
        public Xoroshiro128Plus randomSurvivorOnRespawnRng;
        public SceneDef nextStageScene;
        public RuleBook ruleBook = new RuleBook();
        public readonly List<SceneDef> visitedScenes = new List<SceneDef>();
        public readonly Dictionary<NetworkUser, CharacterMaster> userMasters = new Dictionary<NetworkUser, CharacterMaster>();
        public bool isGameOverServer { get; private set; }
        public GameEndingDef gameOverEnding;
        public RunStopwatch runStopwatch;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float ambientLevel = 1f;
        public int ambientLevelFloor = 1;
        public float time => GetRunStopwatch();
        private float startFixedTime;

        /// <summary>
        /// When not paused, this is the fixed time since Begin plus the offset: 30 s after Begin
        /// with an offset of 5, it reads 35. When paused, it returns the offset alone.
        /// </summary>
        public float GetRunStopwatch() => runStopwatch.isPaused ? runStopwatch.offsetFromFixedTime : Time.fixedTime - startFixedTime + runStopwatch.offsetFromFixedTime;

        // The stand-in's start of a run on a stage: one host that is both server and client.
        // beforeStage: what the run sets up before its first stage begins (the players' masters, as the game makes them).
        public static Run Begin(string sceneName, DifficultyIndex difficulty, ulong seed = 1UL, Action<Run> beforeStage = null)
        {
            if (instance) DestroyImmediate(instance.gameObject);
            NetworkServer.active = true;
            NetworkClient.active = true;
            var go = new GameObject("Run");
            var run = go.AddComponent<Run>();
            instance = run;
            run.selectedDifficulty = difficulty;
            run.ruleBook.difficulty = difficulty;
            run.seed = seed;
            run.runRNG = new Xoroshiro128Plus(seed);
            run.nextStageRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
            run.stageRngGenerator = new Xoroshiro128Plus(run.runRNG.nextUlong);
            run.bossRewardRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
            run.treasureRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
            run.spawnRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
            run.randomSurvivorOnRespawnRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
            run.startFixedTime = Time.fixedTime;
            run.difficultyCoefficient = run.compensatedDifficultyCoefficient = 1f;
            onRunStartGlobal?.Invoke(run);
            beforeStage?.Invoke(run);
            run.EnterStage(SceneCatalog.FindSceneDef(sceneName) ?? HostContent.EnsureScene(sceneName));
            return run;
        }

        // Spawns the local player's master (master template + PlayerCharacterMasterController) and, with spawnBody, its body.
        public CharacterMaster SpawnLocalPlayer(GameObject bodyPrefab, Vector3 position, Quaternion rotation, LocalUser user = null, bool spawnBody = true)
        {
            user = user ?? LocalUserManager.GetFirstLocalUser();
            var networkUser = user.currentNetworkUser;
            if (!networkUser)
            {
                networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
                DontDestroyOnLoad(networkUser.gameObject);
                networkUser.Link(user);
            }
            var masterObject = Instantiate(HostContent.Get<GameObject>("Prefabs/CharacterMasters/CommandoMaster", HostContent.Kind.PlayerMaster));
            masterObject.name = "PlayerMaster";
            var master = masterObject.GetComponent<CharacterMaster>();
            var pcmc = masterObject.GetComponent<PlayerCharacterMasterController>() ?? masterObject.AddComponent<PlayerCharacterMasterController>();
            pcmc.LinkToNetworkUserServer(networkUser);
            networkUser.masterObject = masterObject;
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            var bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
            networkUser.bodyIndexPreference = bodyIndex;
            if (user.userProfile != null && master.loadout != null)
            {
                user.userProfile.loadout.EnforceUnlockables(user.userProfile);
                user.userProfile.CopyLoadout(master.loadout);
            }
            userMasters[networkUser] = master;
            if (!spawnBody) return master;
            master.SpawnBody(position, rotation);
            EnsureCameraAndHud(user);
            return master;
        }

        // The local user's camera rig and HUD, as the game creates them for a player (kept across stages).
        public static CameraRigController EnsureCameraAndHud(LocalUser user)
        {
            if (user.cameraRigController) return user.cameraRigController;
            var go = new GameObject("Main Camera");
            DontDestroyOnLoad(go);
            go.AddComponent<Camera>();
            var rig = go.AddComponent<CameraRigController>();
            rig.localUserViewer = user;
            rig.viewer = user.currentNetworkUser;
            user.cameraRigController = rig;
            var hud = RoR2.UI.HUD.Create(user, rig);
            DontDestroyOnLoad(hud.gameObject);
            rig.target = user.cachedBodyObject;
            return rig;
        }

        public Vector3 playerSpawnPosition = Vector3.zero;

        private void EnterStage(SceneDef scene)
        {
            SceneCatalog.mostRecentSceneDef = scene;
            visitedScenes.Add(scene);
            stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
            var stageObject = new GameObject("Stage");
            var stage = stageObject.AddComponent<Stage>();
            stage.sceneDef = scene;
            Stage.instance = stage;
            // the scene's own objects: scene info with ground/air nodes, the director and the teleporter
            var info = new GameObject("SceneInfo");
            info.transform.SetParent(stageObject.transform, false);
            var sceneInfo = info.AddComponent<SceneInfo>();
            sceneInfo.sceneDef = scene;
            sceneInfo.groundNodes = ScriptableObject.CreateInstance<RoR2.Navigation.NodeGraph>();
            sceneInfo.airNodes = ScriptableObject.CreateInstance<RoR2.Navigation.NodeGraph>();
            // Every stage gets the same flat 9 by 9 grid of 81 ground nodes, 10 m apart from -40
            // to 40 on x and z, with air nodes 12 m above each, instead of a scene's baked graphs.
            var ground = new List<Vector3>();
            for (int x = -4; x <= 4; x++)
                for (int z = -4; z <= 4; z++) ground.Add(new Vector3(x * 10f, 0f, z * 10f));
            sceneInfo.groundNodes.SetNodes(ground);
            sceneInfo.airNodes.SetNodes(ground.Select(p => p + Vector3.up * 12f));
            var director = new GameObject("Director");
            director.transform.SetParent(stageObject.transform, false);
            director.AddComponent<DirectorCore>();
            if (scene && scene.sceneType == SceneType.Stage)
            {
                var teleporter = new GameObject("Teleporter1");
                teleporter.transform.SetParent(stageObject.transform, false);
                teleporter.transform.position = new Vector3(0f, 0f, 60f);
                teleporter.AddComponent<TeleporterInteraction>();
                // on the run's first stage, two upright walls (world colliders 1 m thick, 10 m high, 60 m long) whose faces
                // stand 6 m to either side of the spawn point, along the direction the player faces
                foreach (float side in stageClearCount == 0 ? new[] { -1f, 1f } : new float[0])
                {
                    var wall = new GameObject(side < 0f ? "WallLeft" : "WallRight");
                    wall.transform.SetParent(stageObject.transform, false);
                    wall.layer = LayerIndex.world.intVal;
                    // The centre is at ±6.5 m and the box is 1 m thick, so each inner face is at
                    // ±6 m. Spawns use the identity rotation and face +z, along the walls' 60 m
                    // length from z -30 to 30.
                    wall.transform.position = new Vector3(side * 6.5f, 5f, 0f);
                    wall.AddComponent<BoxCollider>().size = new Vector3(1f, 10f, 60f);
                }
            }
            if (scene && scene.cachedName == "shipgraveyard")
                for (int i = 0; i < 6; i++)                                    // the vulture eggs in their nests, neutral
                {
                    // Six eggs stand on a 20 m circle around the origin, one every 60 degrees; for
                    // example, i = 1 puts one at about (17.3, 0, 10).
                    var egg = Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"), Quaternion.AngleAxis(i * 60f, Vector3.up) * new Vector3(0f, 0f, 20f), Quaternion.identity);
                    egg.GetComponent<TeamComponent>().teamIndex = TeamIndex.Neutral;
                    NetworkServer.Spawn(egg);
                }
            Stage.RaiseStart(stage);
        }

        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) nextScene = nextStageScene ?? SceneCatalog.mostRecentSceneDef;
            stageClearCount++;
            nextStageScene = null;
            Stage.RaiseEnd(Stage.instance);
            // the scene is unloaded: its bodies, projectiles and stage objects go, the masters stay and respawn their bodies
            var masters = userMasters.Values.Where(m => m).ToList();
            // Objects in the body and master catalogs, and anything under an inactive root, are
            // spared so the templates survive. Bodies are removed at once, while other masters go
            // only at frame end through Destroy.
            var prefabs = new HashSet<GameObject>(BodyCatalog.allBodyPrefabs.Concat(MasterCatalog.masterPrefabs));
            foreach (var body in FindObjectsOfType<CharacterBody>())
                if (!prefabs.Contains(body.gameObject) && body.transform.root.gameObject.activeSelf) DestroyImmediate(body.gameObject);
            foreach (var m in FindObjectsOfType<CharacterMaster>())
                if (!masters.Contains(m) && !prefabs.Contains(m.gameObject) && m.transform.root.gameObject.activeSelf) Destroy(m.gameObject);
            foreach (var projectile in FindObjectsOfType<RoR2.Projectile.ProjectileController>()) DestroyImmediate(projectile.gameObject);
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            EnterStage(nextScene);
            foreach (var m in masters) m.SpawnBody(playerSpawnPosition, Quaternion.identity);
        }

        // The run is lost once every player is dead with no extra life pending and no player master prevents it.
        void FixedUpdate()
        {
            if (isGameOverServer || !NetworkServer.active) return;
            var players = PlayerCharacterMasterController.instances.Select(p => p.master).Where(m => m).ToList();
            if (players.Count > 0 && players.All(m => m.IsDeadAndOutOfLivesServer() && !m.preventGameOver))
                BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            gameOverEnding = gameEndingDef;
            onServerGameOver?.Invoke(this, gameEndingDef);
            // Server listeners run before the client event. The report it receives records
            // difficulty, seed, stopwatch and visited scenes as they are at this moment.
            onClientGameOverGlobal?.Invoke(this, RunReport.Generate(this, gameEndingDef));
        }

        protected void OnDestroy()
        {
            if (instance != this) return;
            onRunDestroyGlobal?.Invoke(this);
            instance = null;
            // leaving the run unloads its scene: the stage objects, the players' bodies and masters
            Stage.RaiseEnd(Stage.instance);
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            Stage.instance = null;
            foreach (var m in userMasters.Values)
                if (m)
                {
                    m.DestroyBody();
                    Destroy(m.gameObject);
                }
            NetworkServer.active = false;
            NetworkClient.active = false;
        }

        // Ends the run (as when the host leaves).
        public static void End()
        {
            if (instance) DestroyImmediate(instance.gameObject);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; internal set; }
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onServerStageComplete;
        public static event Action<Stage> onStageStartGlobal;
        public SceneDef sceneDef;
        public float entryTime;
        public bool completed;
        public float entryStopwatchValue;

        internal static void RaiseStart(Stage stage)
        {
            stage.entryTime = Time.fixedTime;
            onStageStartGlobal?.Invoke(stage);
            onServerStageBegin?.Invoke(stage);
        }

        internal static void RaiseEnd(Stage stage)
        {
            if (!stage || stage.completed) return;
            stage.completed = true;
            onServerStageComplete?.Invoke(stage);
        }

        // The stand-in's stage change: clears the stage and enters the next one (or the same scene again).
        public static void Advance(SceneDef next = null) => Run.instance?.AdvanceStage(next);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        public RoR2.Navigation.NodeGraph groundNodes;
        public RoR2.Navigation.NodeGraph airNodes;
        public bool countsAsStage = true;
        public bool approximateMapBoundMesh;

        protected void Awake() => instance = this;
        protected void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        public string sceneName = "golemplains";
        public DifficultyIndex difficulty = DifficultyIndex.Normal;

        protected void Awake() => instance = this;
        protected void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void StartRun()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            var networkUser = user?.currentNetworkUser;
            var body = networkUser ? BodyCatalog.GetBodyPrefab(networkUser.bodyIndexPreference) : null;
            CharacterMaster master = null;
            // the player's master exists before the first stage begins; its body spawns on that stage
            var run = Run.Begin(sceneName, difficulty, beforeStage: r => { if (body) master = r.SpawnLocalPlayer(body, r.playerSpawnPosition, Quaternion.identity, user, false); });
            if (master)
            {
                master.SpawnBody(run.playerSpawnPosition, Quaternion.identity);
                Run.EnsureCameraAndHud(user);
            }
            Destroy(gameObject);
        }
    }
}
