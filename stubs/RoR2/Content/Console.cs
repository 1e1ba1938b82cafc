// Stand-in for RoR2's developer console and console variables: the commands the mod submits do the plain thing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2
{
    public class Console : MonoBehaviour
    {
        public struct ConCommandArgs
        {
            public List<string> userArgs;
            public NetworkUser sender;
            public string commandName;
            public int Count => userArgs?.Count ?? 0;
            public string this[int i] => userArgs[i];
            public void CheckArgumentCount(int count)
            {
                if (Count < count) throw new ArgumentException($"{commandName} needs {count} argument(s)");
            }
        }

        private static Console instanceField;
        /// <summary>
        /// RoR2 sets its console instance in Awake, so the property reads null until a Console
        /// exists. This getter instead creates a persistent Console object the first time it is
        /// read.
        /// </summary>
        public static Console instance
        {
            get
            {
                if (!instanceField)
                {
                    var go = new GameObject("Console");
                    DontDestroyOnLoad(go);
                    instanceField = go.AddComponent<Console>();
                }
                return instanceField;
            }
        }

        private static readonly Dictionary<string, BaseConVar> conVars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Action<ConCommandArgs>> commands = new Dictionary<string, Action<ConCommandArgs>>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<string> submittedCommands = new List<string>();
        public static event Action<string> onLogReceived;

        static Console()
        {
            foreach (var v in new[] { "volume_master", "volume_sfx", "volume_msx", "volume_voice" }) RegisterConVarInternal(new StringConVar(v, ConVarFlags.Archive, "100", v));
            RegisterConVarInternal(new FloatConVar("timescale", ConVarFlags.Cheat, "1", "Time.timeScale"));
            RegisterConVarInternal(new IntConVar("fps_max", ConVarFlags.Archive, "60", "frame cap"));
            RegisterConVarInternal(new BoolConVar("cheats", ConVarFlags.None, "1", "cheats"));
            commands["host"] = Host;
            commands["set_scene"] = SetScene;
            commands["echo"] = a => Log(string.Join(" ", a.userArgs));
            commands["quit"] = a => Application.Quit();
        }

        protected void Awake()
        {
            if (!instanceField) instanceField = this;
        }

        public static void Log(string text)
        {
            Debug.Log(text);
            onLogReceived?.Invoke(text);
        }

        public static void RegisterConVarInternal(BaseConVar conVar)
        {
            if (conVar?.name != null) conVars[conVar.name] = conVar;
        }

        public BaseConVar FindConVar(string name) => name != null && conVars.TryGetValue(name, out var v) ? v : null;

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (var line in cmd.Split(';'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                submittedCommands.Add(trimmed);
                // The line is split on spaces and quotes are stripped from each token, so a quoted
                // argument that contains spaces becomes several arguments. A ';' inside quotes
                // still ends the command at the split above, unlike RoR2's lexer, which keeps
                // quoted text together.
                var parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim('"')).ToList();
                RunCmd(sender, parts[0], parts.Skip(1).ToList());
            }
        }


        /// <summary>
        /// ConVarFlags are never consulted here, so cheat-flagged or server-only variables and
        /// commands run for any sender. RoR2 checks these flags before running a command.
        /// </summary>
        public void RunCmd(NetworkUser sender, string concommandName, List<string> userArgs)
        {
            if (commands.TryGetValue(concommandName, out var action))
            {
                try { action(new ConCommandArgs { sender = sender, commandName = concommandName, userArgs = userArgs }); }
                catch (Exception e) { EngineLoop.LogException(e); }
                return;
            }
            var conVar = FindConVar(concommandName);
            if (conVar != null)
            {
                if (userArgs.Count > 0) conVar.SetString(userArgs[0]);
                else Log(conVar.name + " " + conVar.GetString());
                return;
            }
            Log("\"" + concommandName + "\" is not a recognized ConCommand or ConVar.");
        }

        // "host N": hosts a game: the local network user and the lobby.
        private static void Host(ConCommandArgs args)
        {
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (!user.currentNetworkUser)
                {
                    var nu = new GameObject("NetworkUser").AddComponent<NetworkUser>();
                    DontDestroyOnLoad(nu.gameObject);
                    nu.Link(user);
                }
            UnityEngine.Networking.NetworkServer.active = true;
            UnityEngine.Networking.NetworkClient.active = true;
            if (!PreGameController.instance && !Run.instance) OpenLobby();
        }

        // The lobby: its controller and, under it (so it goes when the run starts), the character select screen with its
        // loadout button.
        private static void OpenLobby()
        {
            var lobby = new GameObject("PreGameController").AddComponent<PreGameController>();
            var select = new GameObject("CharacterSelect").AddComponent<RoR2.UI.CharacterSelectController>();
            select.transform.SetParent(lobby.transform, false);
            select.loadoutHeaderButton = new GameObject("LoadoutHeaderButton").AddComponent<UnityEngine.UI.Button>().gameObject;
            select.loadoutHeaderButton.transform.SetParent(select.transform, false);
        }

        // "set_scene NAME": title/lobby screens or a stage.
        private static void SetScene(ConCommandArgs args)
        {
            args.CheckArgumentCount(1);
            var name = args[0];
            var def = SceneCatalog.FindSceneDef(name) ?? HostContent.EnsureScene(name);
            if (name == "title")
            {
                Run.End();
                if (PreGameController.instance) DestroyImmediate(PreGameController.instance.gameObject);
                SceneCatalog.mostRecentSceneDef = def;
                if (!UnityEngine.Object.FindObjectOfType<RoR2.UI.MainMenu.MainMenuController>())
                    new GameObject("MainMenu").AddComponent<RoR2.UI.MainMenu.MainMenuController>();
                return;
            }
            if (name == "lobby")
            {
                SceneCatalog.mostRecentSceneDef = def;
                if (!PreGameController.instance) OpenLobby();
                return;
            }
            if (Run.instance) Run.instance.AdvanceStage(def);
            else SceneCatalog.mostRecentSceneDef = def;
        }
    }
}

namespace RoR2.ConVar
{
    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 1,
        SenderMustBeServer = 2,
        Archive = 4,
        Cheat = 8,
        Engine = 16,
    }

    public abstract class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;
        public string helpText;

        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name;
            this.flags = flags;
            this.defaultValue = defaultValue;
            this.helpText = helpText;
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public class StringConVar : BaseConVar
    {
        public string value;
        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        {
            value = defaultValue;
        }
        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
    }

    public class FloatConVar : BaseConVar
    {
        public float value;
        public FloatConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        {
            SetString(defaultValue);
        }
        public override void SetString(string newValue) => value = float.Parse(newValue, CultureInfo.InvariantCulture);
        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public class IntConVar : BaseConVar
    {
        public int value;
        public IntConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        {
            SetString(defaultValue);
        }
        public override void SetString(string newValue) => value = int.Parse(newValue, CultureInfo.InvariantCulture);
        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public class BoolConVar : BaseConVar
    {
        public bool value;
        public BoolConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        {
            SetString(defaultValue);
        }
        public override void SetString(string newValue) => value = newValue == "1" || newValue.Equals("true", StringComparison.OrdinalIgnoreCase);
        public override string GetString() => value ? "1" : "0";
    }
}
