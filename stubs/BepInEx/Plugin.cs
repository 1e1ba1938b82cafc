// Stand-in for BepInEx's plug-in side: the [BepInPlugin] attributes, BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates the plug-in side of BepInEx: the plug-in attributes, PluginInfo, BaseUnityPlugin,
    /// Paths, and a Chainloader whose Load creates each [BepInPlugin] class of an assembly on one
    /// shared manager object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            try { this.Version = new Version(Version); } catch (Exception) { this.Version = new Version(0, 0); }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; protected set; }
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = new BepInProcess[0];
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = new BepInIncompatibility[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

        internal static PluginInfo FromType(Type type, string location)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) return null;
            return new PluginInfo
            {
                Metadata = meta,
                Processes = type.GetCustomAttributes<BepInProcess>(),
                Dependencies = type.GetCustomAttributes<BepInDependency>(),
                Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>(),
                Location = location,
                TypeName = type.FullName,
            };
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Info, Logger and Config are set up here, before Awake runs.
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException("Plugin type " + type.FullName + " has no [BepInPlugin] attribute");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.TypeName != type.FullName)
            {
                info = PluginInfo.FromType(type, type.Assembly.Location);
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            if (info.Instance == null) info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string BepInExConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExAssemblyDirectory { get; private set; }
        public static string BepInExAssemblyPath { get; private set; }
        public static string ExecutablePath { get; private set; }
        /// <summary>
        /// The process name is fixed here, whereas BepInEx takes it from the game executable's file
        /// name; ManagedPath and ExecutablePath are built from it.
        /// </summary>
        public static string ProcessName { get; private set; } = "Risk of Rain 2";
        public static string[] DllSearchPaths { get; private set; } = new string[0];

        static Paths()
        {
            // In BepInEx the preloader sets these paths from the running executable; here they
            // point at a GameRoot folder under the working directory until SetRoot is called
            // again.
            SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "GameRoot"));
        }

        // Points every path under root (the game folder): root/BepInEx/{config,plugins,patchers,cache,core}.
        public static void SetRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
            BepInExAssemblyPath = Path.Combine(BepInExAssemblyDirectory, "BepInEx.dll");
            ManagedPath = Path.Combine(GameRootPath, ProcessName + "_Data", "Managed");
            ExecutablePath = Path.Combine(GameRootPath, ProcessName + ".exe");
            DllSearchPaths = new[] { ManagedPath };
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }
        public static List<string> DependencyErrors { get; } = new List<string>();

        // Loads the plug-in assembly at dllPath, registers each [BepInPlugin] class (Location = dllPath) and creates it on the manager object, which runs its Awake.
        public static List<BaseUnityPlugin> Load(string dllPath)
        {
            var full = Path.GetFullPath(dllPath);
            var name = AssemblyName.GetAssemblyName(full).Name;
            Assembly assembly = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == name) { assembly = a; break; }
            assembly ??= Assembly.LoadFrom(full);
            return Load(assembly, full);
        }

        /// <summary>
        /// BepInEx's chainloader orders plug-ins by dependency and skips those with missing hard
        /// dependencies, incompatibilities or another process; this checks only [BepInPlugin],
        /// keeps GetTypes order and never fills DependencyErrors.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly, string location = null)
        {
            location ??= assembly.Location;
            var created = new List<BaseUnityPlugin>();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            foreach (var type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var info = PluginInfo.FromType(type, location);
                if (info == null) continue;
                PluginInfos[info.Metadata.GUID] = info;
                if (!ManagerObject)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                BepInEx.Logging.Logger.LogSource.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                info.Instance = plugin;
                Plugins.Add(plugin);
                created.Add(plugin);
            }
            return created;
        }
    }
}
