// The start's reusable part: the loader's part (paths, load EvriNia.dll, create the plug-in) and the game's part (content,
// run, player, target, input, loop) on the stand-ins, with a record of what happened. Used by Program and by tests/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace Host
{
    public sealed class Game
    {
        public string Root { get; private set; }
        public string PluginDll { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public CharacterMaster PlayerMaster { get; private set; }
        public CharacterBody Player => PlayerMaster ? PlayerMaster.GetBody() : null;
        public CharacterBody Target { get; private set; }

        // What happened, in order.
        public readonly List<string> LogLines = new List<string>();      // "[Level:Source] text" of every ManualLogSource line
        public readonly List<string> Errors = new List<string>();        // Unity errors/exceptions (message + stack) and Error/Fatal log lines
        public readonly List<(string body, string machine, string state, CharacterBody of)> States = new List<(string, string, string, CharacterBody)>();
        // Damage, buffs and deaths by body name and body object (Label tells the objects apart and marks the player's).
        public readonly List<(string attacker, string victim, float damage, CharacterBody attackerBody, CharacterBody victimBody)> Damage = new List<(string, string, float, CharacterBody, CharacterBody)>();
        public readonly List<(string body, string buff, CharacterBody of)> Buffs = new List<(string, string, CharacterBody)>();
        public readonly List<(string victim, string by, CharacterBody victimBody, CharacterBody byBody)> Deaths = new List<(string, string, CharacterBody, CharacterBody)>();
        public readonly List<string> Unlocks = new List<string>();
        public readonly List<string> Effects = new List<string>();
        public readonly List<string> Sounds = new List<string>();
        int projectileMark;
        public IEnumerable<string> Projectiles => ProjectileManager.firedProjectileNames.Skip(projectileMark);

        static string Name(Component c) => c ? c.gameObject.name.Replace("(Clone)", "") : "?";

        // Each body met gets a number per name in the order met; a body of a player's master is marked (kept once gone).
        readonly Dictionary<CharacterBody, (string name, int number)> bodies = new Dictionary<CharacterBody, (string, int)>();
        readonly HashSet<CharacterBody> players = new HashSet<CharacterBody>();

        CharacterBody Meet(CharacterBody b)
        {
            if (b is null) return null;
            if (!bodies.ContainsKey(b))
            {
                var name = Name(b);
                bodies[b] = (name, bodies.Values.Count(v => v.name == name) + 1);
            }
            if (b && b.isPlayerControlled) players.Add(b);
            return b;
        }

        // "YoungSasukeBody#1 (player)", "LemurianBody#2"; a name alone where no body object did it.
        public string Label(CharacterBody b, string name = "?") =>
            b is null ? name : bodies.TryGetValue(b, out var v) ? $"{v.name}#{v.number}{(players.Contains(b) ? " (player)" : "")}" : Name(b);

        // The plug-in build folder: src/bin/<Configuration>/netstandard2.1/EvriNia.dll, found above this assembly's folder.
        public static string FindPluginDll()
        {
            var here = Path.GetDirectoryName(typeof(Game).Assembly.Location);
            var config = new DirectoryInfo(here).Parent?.Name ?? "Debug";
            for (var dir = new DirectoryInfo(here); dir != null; dir = dir.Parent)
            {
                if (!File.Exists(Path.Combine(dir.FullName, "src", "EvriNia.csproj"))) continue;
                foreach (var c in new[] { config, "Debug", "Release" })
                {
                    var dll = Path.Combine(dir.FullName, "src", "bin", c, "netstandard2.1", "EvriNia.dll");
                    if (File.Exists(dll)) return dll;
                }
                throw new FileNotFoundException("EvriNia.dll is not built: run `dotnet build src/EvriNia.csproj`", Path.Combine(dir.FullName, "src", "bin"));
            }
            throw new DirectoryNotFoundException("src/EvriNia.csproj not found above " + here);
        }

        // Loader's part then game's part. root: the game folder (config under root/BepInEx/config); echo: print log lines.
        public void Boot(string root = null, string pluginDll = null, bool echo = true)
        {
            Root = Path.GetFullPath(root ?? Path.Combine(Directory.GetCurrentDirectory(), "GameRoot"));
            PluginDll = Path.GetFullPath(pluginDll ?? FindPluginDll());
            Paths.SetRoot(Root);
            Application.workingDirectory = Root;            // the game's data folder and saved profiles lie in the game folder
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            ManualLogSource.Echo = echo;
            UnityEngine.Random.InitState(1);                // one seed, so that a run plays the same each time
            ManualLogSource.LogEvent += (source, level, text) =>
            {
                LogLines.Add(ManualLogSource.Format(source, level, text));
                if ((level & (LogLevel.Error | LogLevel.Fatal)) != 0) Errors.Add(ManualLogSource.Format(source, level, text));
            };
            Application.logMessageReceived += (text, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception) Errors.Add(text + (string.IsNullOrEmpty(stack) ? "" : "\n" + stack));
            };
            // Like BepInEx, a plug-in's own dependencies are looked up in its folder.
            var pluginDir = Path.GetDirectoryName(PluginDll);
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                var path = Path.Combine(pluginDir, name.Name + ".dll");
                return File.Exists(path) ? ctx.LoadFromAssemblyPath(path) : null;
            };
            Record();
            // The game's first scene has loaded the engine's built-in particle shaders before any plug-in starts.
            foreach (var shader in new[] { "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive" }) Shader.Find(shader);

            var plugins = Chainloader.Load(PluginDll);
            if (plugins.Count == 0)
                throw new InvalidOperationException("No [BepInPlugin] class in " + PluginDll + " (HenryPlugin.cs is not compiled in yet?)");
            Plugin = plugins[0];
            RoR2Application.Boot();
            EngineLoop.Step();
        }

        void Record()
        {
            EntityStateMachine.onStateEnteredGlobal += (esm, state) => States.Add((Name(esm), esm.customName, state.GetType().Name, Meet(esm ? esm.GetComponent<CharacterBody>() : null)));
            GlobalEventManager.onServerDamageDealt += r => Damage.Add((r.attackerBody ? Name(r.attackerBody) : Name(r.attacker ? r.attacker.transform : null), Name(r.victimBody), r.damageDealt, Meet(r.attackerBody), Meet(r.victimBody)));
            GlobalEventManager.onCharacterDeathGlobal += r => Deaths.Add((Name(r.victimBody), r.attackerBody ? Name(r.attackerBody) : null, Meet(r.victimBody), Meet(r.attackerBody)));
            CharacterBody.onBodyStartGlobal += b => Meet(b);
            // from the body's start on, so that what its spawn gives is booked too
            CharacterBody.onBodyAwakeGlobal += b => b.onBuffAdded += (body, index) => Buffs.Add((Name(body), BuffCatalog.GetBuffDef(index)?.name ?? index.ToString(), Meet(body)));
            UserProfile.onUnlockableGranted += (profile, def) => Unlocks.Add(def ? def.cachedName ?? def.name : "?");
            EffectManager.onEffectSpawned += (go, data) => Effects.Add(go ? go.name.Replace("(Clone)", "") : "?");
            AkSoundEngine.onPost += (name, go, id) => Sounds.Add(name);
            projectileMark = ProjectileManager.firedProjectileNames.Count;
        }

        public static LocalUser User => LocalUserManager.GetFirstLocalUser();

        // Survivor by survivor or body name; a locked one falls back to the first unlocked survivor, as the lobby does.
        public SurvivorDef ChooseSurvivor(string name, TextWriter log = null)
        {
            var def = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(d => d.cachedName == name || d.name == name || (d.bodyPrefab && d.bodyPrefab.name == name));
            if (!def) throw new ArgumentException("No survivor named " + name + "; registered: " + string.Join(", ", SurvivorCatalog.allSurvivorDefs.Select(d => d.bodyPrefab ? d.bodyPrefab.name : d.cachedName)));
            if (def.unlockableDef && !User.userProfile.HasUnlockable(def.unlockableDef))
            {
                var fallback = SurvivorCatalog.orderedSurvivorDefs.FirstOrDefault(d => !d.hidden && (!d.unlockableDef || User.userProfile.HasUnlockable(d.unlockableDef)));
                log?.WriteLine($"{name} is locked ({def.unlockableDef.cachedName}); falls back to {(fallback && fallback.bodyPrefab ? fallback.bodyPrefab.name : "none")}");
                def = fallback ?? throw new InvalidOperationException("No unlocked survivor");
            }
            return def;
        }

        // Loadout and profile settings applied before the spawn: "loadout:secondary=1", "loadout:R6Gear1=3", "skin:1",
        // "unlock:NAME" or "unlock:all", "difficulty:Hard"; "item:NAME[=COUNT]" and "equipment:NAME" are given after it.
        public void SetUp(string bodyName, string option)
        {
            var profile = User.userProfile;
            var body = bodyName != null ? BodyCatalog.FindBodyIndex(bodyName) : BodyIndex.None;
            var (kind, value) = Split(option);
            if (kind == "unlock")
            {
                foreach (var u in UnlockableCatalog.allUnlockableDefs.Where(u => value == "all" || u.cachedName == value || u.name == value)) profile.GrantUnlockable(u);
            }
            else if (kind == "skin") profile.loadout.bodyLoadoutManager.SetSkinIndex(body, uint.Parse(value));
            else if (kind == "loadout")
            {
                var (slotName, variant) = (value.Split('=')[0], uint.Parse(value.Split('=')[1]));
                profile.loadout.bodyLoadoutManager.SetSkillVariant(body, SlotIndex(body, slotName), variant);
            }
            else if (kind == "difficulty")
                Difficulty = Enum.TryParse<DifficultyIndex>(value, true, out var d) && d >= 0 && d < DifficultyIndex.Count ? d : throw new ArgumentException("No difficulty " + value + "; one of " + string.Join(", ", Enumerable.Range(0, (int)DifficultyIndex.Count).Select(i => (DifficultyIndex)i)));
            else if (kind != "item" && kind != "equipment") throw new ArgumentException("Unknown set-up option " + option);
        }

        // The run's difficulty for the next spawn (set-up difficulty:NAME).
        public DifficultyIndex Difficulty { get; private set; } = DifficultyIndex.Normal;

        // A slot by its SkillSlot name (primary...), its row name in the listing (R6Gear1) or its index.
        static int SlotIndex(BodyIndex body, string slotName)
        {
            if (int.TryParse(slotName, out int n)) return n;
            var prefab = BodyCatalog.GetBodyPrefab(body);
            var slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
            var locator = prefab.GetComponent<SkillLocator>();
            var wanted = Enum.TryParse<SkillSlot>(slotName, true, out var s) && locator ? locator.GetSkill(s) : slots.FirstOrDefault(g => string.Equals(g.skillName, slotName, StringComparison.OrdinalIgnoreCase));
            int i = Array.IndexOf(slots, wanted);
            return i >= 0 ? i : throw new ArgumentException("No skill slot " + slotName + " on " + prefab.name);
        }

        // Gives the player's master an item or equipment, as picking it up does: "item:NAME[=COUNT]", "equipment:NAME".
        public void Give(string option)
        {
            var (kind, value) = Split(option);
            var inventory = PlayerMaster ? PlayerMaster.inventory : null;
            if (!inventory) throw new InvalidOperationException("No player to give " + value + " to");
            if (kind == "item")
            {
                var name = value.Split('=')[0];
                var index = ItemCatalog.FindItemIndex(name);
                if (index == ItemIndex.None) throw new ArgumentException("No item named " + name);
                inventory.GiveItem(index, value.Contains('=') ? int.Parse(value.Split('=')[1]) : 1);
            }
            else
            {
                var index = EquipmentCatalog.FindEquipmentIndex(value);
                if (index == EquipmentIndex.None) throw new ArgumentException("No equipment named " + value);
                inventory.SetEquipmentIndex(index);
            }
        }

        // Starts a run as the game does (the lobby hosted, the survivor picked, a frame, the run started; an earlier run
        // ends first) and spawns the survivor as the local player at the origin, facing +z.
        public CharacterBody Spawn(string survivorName, IEnumerable<string> setUp = null, string stage = "golemplains", TextWriter log = null)
        {
            var options = (setUp ?? Enumerable.Empty<string>()).ToList();
            foreach (var option in options.Where(o => o.StartsWith("unlock:"))) SetUp(null, option);
            var def = ChooseSurvivor(survivorName, log);
            User.userProfile.loadout.Clear();
            Difficulty = DifficultyIndex.Normal;
            foreach (var option in options.Where(o => !o.StartsWith("unlock:"))) SetUp(def.bodyPrefab.name, option);
            Unlocks.Clear();
            aim = null;
            if (Target) Destroy(Target.gameObject);
            Run.End();
            RoR2.Console.instance.SubmitCmd(null, "host 0");
            UnityEngine.Object.FindObjectOfType<RoR2.UI.CharacterSelectController>().SelectSurvivor(def.survivorIndex);
            EngineLoop.Step();
            PreGameController.instance.sceneName = stage;
            PreGameController.instance.difficulty = Difficulty;
            PreGameController.instance.StartRun();
            PlayerMaster = User.cachedMaster;
            AwaitControl();
            foreach (var option in options.Where(o => o.StartsWith("item:") || o.StartsWith("equipment:"))) Give(option);
            return Player;
        }

        // The player gets control once the spawn state has ended.
        void AwaitControl()
        {
            var machine = EntityStateMachine.FindByCustomName(Player.gameObject, "Body");
            EngineLoop.Step();
            EngineLoop.RunUntil(() => !machine || machine.IsInMainState(), 5f);
        }

        // A monster in front of the player: a master name spawns with its AI (ai:false removes it), a body name alone.
        public CharacterBody SpawnTarget(string name = "LemurianMaster", float distance = 3f, bool ai = true)
        {
            var position = Player ? Player.transform.position + Player.transform.forward * distance : new Vector3(0f, 0f, distance);
            var rotation = Quaternion.LookRotation(Player ? -Player.transform.forward : Vector3.back);
            var masterPrefab = MasterCatalog.FindMasterPrefab(name);
            if (masterPrefab)
            {
                var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Monster;
                if (!ai) foreach (var b in master.GetComponents<RoR2.CharacterAI.BaseAI>()) UnityEngine.Object.DestroyImmediate(b);
                Target = master.SpawnBody(position, rotation);
            }
            else
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(name) ?? throw new ArgumentException("No master or body named " + name);
                Target = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
                if (Target.teamComponent) Target.teamComponent.teamIndex = TeamIndex.Monster;
            }
            EngineLoop.Step();
            return Target;
        }

        static void Destroy(GameObject go) => UnityEngine.Object.DestroyImmediate(go);

        static (string, string) Split(string action)
        {
            int i = action.IndexOf(':');
            return i < 0 ? (action.ToLowerInvariant(), "") : (action.Substring(0, i).ToLowerInvariant(), action.Substring(i + 1));
        }

        public static KeyCode Key(string name) => name.ToLowerInvariant() switch
        {
            "primary" => KeyCode.Mouse0,
            "secondary" => KeyCode.Mouse1,
            "utility" => KeyCode.LeftShift,
            "special" => KeyCode.R,
            "jump" => KeyCode.Space,
            "sprint" => KeyCode.LeftControl,
            "interact" => KeyCode.E,
            "equipment" => KeyCode.Q,
            _ => Enum.TryParse<KeyCode>(name, true, out var k) ? k : throw new ArgumentException("Unknown key " + name),
        };

        static readonly string[] inputKinds = { "press", "hold", "down", "up", "move", "aim", "jump", "key", "wait", "next-stage", "win" };
        public static bool IsInput(string action) => inputKinds.Contains(Split(action).Item1);

        Vector3? aim;   // the player's look (aim:X,Y,Z), given to its body at every step

        // One input action: press:SLOT|KEY, hold:SLOT|KEY:SECONDS, down:SLOT|KEY (kept until up:SLOT|KEY), move:X,Z (held
        // until move:0,0), aim:X,Y,Z, jump, key:KEY, wait:SECONDS, next-stage (as the teleporter), win (the run ends won).
        public void Do(string action)
        {
            var (kind, value) = Split(action);
            switch (kind)
            {
                case "press":
                case "key":
                    Hold(Key(value), 0.04f);
                    break;
                case "down":
                case "up":
                    Input.SetKey(Key(value), kind == "down");
                    Step(0.02f);
                    break;
                case "aim":
                    var xyz = value.Split(',').Select(Seconds).ToArray();
                    aim = new Vector3(xyz[0], xyz[1], xyz[2]);
                    Step(0.02f);
                    break;
                case "next-stage":
                    if (!Run.instance) throw new InvalidOperationException("No run to advance");
                    Run.instance.AdvanceStage(null);
                    Look();
                    if (Player) AwaitControl();
                    break;
                case "win":
                    if (!Run.instance) throw new InvalidOperationException("No run to end");
                    Run.instance.BeginGameOver(GameEndingCatalog.FindGameEndingDef("MainEnding"));
                    Step(0.02f);
                    break;
                case "jump":
                    Hold(KeyCode.Space, 0.04f);
                    break;
                case "hold":
                    int c = value.LastIndexOf(':');
                    Hold(Key(value.Substring(0, c)), Seconds(value.Substring(c + 1)));
                    break;
                case "move":
                    var xz = value.Split(',').Select(Seconds).ToArray();
                    Input.SetKey(KeyCode.D, xz[0] > 0f);
                    Input.SetKey(KeyCode.A, xz[0] < 0f);
                    Input.SetKey(KeyCode.W, xz[1] > 0f);
                    Input.SetKey(KeyCode.S, xz[1] < 0f);
                    break;
                case "wait":
                    Step(Seconds(value));
                    break;
                default:
                    throw new ArgumentException("Unknown action " + action);
            }
        }

        static float Seconds(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        void Look()
        {
            if (aim is Vector3 look && Player && Player.inputBank) Player.inputBank.aimDirection = look;
        }

        public void Hold(KeyCode key, float seconds)
        {
            Input.SetKey(key, true);
            Step(seconds);
            Input.SetKey(key, false);
            Step(0.02f);
        }

        // Steps the loop for the given game seconds (at least one step); stops early when Application.Quit was asked.
        public void Step(float seconds = 0.02f)
        {
            int steps = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps && !Application.quitRequested; i++)
            {
                Look();                                     // the look stays, as the mouse's does, on whatever body the player has
                EngineLoop.Step();
            }
        }

        // Clears the record (e.g. between tests sharing one boot).
        public void ClearRecord()
        {
            States.Clear(); Damage.Clear(); Buffs.Clear(); Deaths.Clear(); Unlocks.Clear(); Effects.Clear(); Sounds.Clear(); Errors.Clear();
            projectileMark = ProjectileManager.firedProjectileNames.Count;
        }

        static string Counted(IEnumerable<string> items) =>
            string.Join(", ", items.GroupBy(x => x).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)) is var s && s.Length > 0 ? s : "none";

        public void WriteAccount(TextWriter w)
        {
            w.WriteLine("--- account ---");
            w.WriteLine("states entered:");
            foreach (var m in States.GroupBy(s => Label(s.of, s.body) + "/" + s.machine))
                w.WriteLine($"  {m.Key}: {Counted(m.Select(s => s.state))}");
            // per body object, the player's first
            void PerBody<T>(string title, IEnumerable<T> items, Func<T, string> who, Func<IGrouping<string, T>, string> line)
            {
                var groups = items.GroupBy(who).OrderBy(g => g.Key.EndsWith(" (player)") ? 0 : 1).ToList();
                w.WriteLine(title + ":" + (groups.Count == 0 ? " none" : ""));
                foreach (var g in groups) w.WriteLine($"  {g.Key}: {line(g)}");
            }
            PerBody("damage dealt", Damage, d => Label(d.attackerBody, d.attacker), g => $"{g.Sum(d => d.damage):0.#} in {g.Count()} hits ({Counted(g.Select(d => Label(d.victimBody, d.victim)))})");
            PerBody("damage taken", Damage, d => Label(d.victimBody, d.victim), g => $"{g.Sum(d => d.damage):0.#} in {g.Count()} hits ({Counted(g.Select(d => Label(d.attackerBody, d.attacker)))})");
            PerBody("buffs", Buffs, b => Label(b.of, b.body), g => Counted(g.Select(b => b.buff)));
            w.WriteLine("deaths: " + Counted(Deaths.Select(d => Label(d.victimBody, d.victim) + (d.by != null ? " (by " + Label(d.byBody, d.by) + ")" : ""))));
            if (Run.instance && Run.instance.isGameOverServer) w.WriteLine("run over: " + Run.instance.gameOverEnding.cachedName);
            w.WriteLine("unlocks: " + Counted(Unlocks));
            w.WriteLine("effects: " + Counted(Effects));
            w.WriteLine("projectiles: " + Counted(Projectiles));
            w.WriteLine("sounds: " + Counted(Sounds));
            w.WriteLine("errors logged: " + Errors.Count);
        }

        // The registered survivors and each skill slot's variants with their resolved names.
        public static void WriteSurvivors(TextWriter w)
        {
            foreach (var def in SurvivorCatalog.orderedSurvivorDefs)
            {
                var body = def.bodyPrefab;
                string locked = def.unlockableDef && !User.userProfile.HasUnlockable(def.unlockableDef) ? $" [locked: {def.unlockableDef.cachedName}]" : "";
                w.WriteLine($"{(body ? body.name : def.cachedName)}: {Language.GetString(def.displayNameToken)} ({def.displayNameToken}){locked}");
                if (!body) continue;
                var locator = body.GetComponent<SkillLocator>();
                foreach (var slot in body.GetComponents<GenericSkill>())
                {
                    var which = locator ? locator.FindSkillSlot(slot) : SkillSlot.None;
                    w.WriteLine($"  {(which != SkillSlot.None ? which.ToString().ToLowerInvariant() : slot.skillName)}:");
                    var family = slot.skillFamily;
                    for (int i = 0; family && i < family.variants.Length; i++)
                    {
                        var s = family.variants[i].skillDef;
                        var unlock = family.variants[i].unlockableDef;
                        w.WriteLine($"    [{i}] {(s ? Language.GetString(s.skillNameToken) : "none")} ({s?.skillNameToken}, {s?.skillName}, cooldown {s?.baseRechargeInterval:0.##}s){(unlock && !User.userProfile.HasUnlockable(unlock) ? " [locked: " + unlock.cachedName + "]" : "")}");
                    }
                }
            }
        }
    }
}
