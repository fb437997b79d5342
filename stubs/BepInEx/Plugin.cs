// Stand-in for the mod loader's plug-in base class, plug-in attributes, plug-in registry (Chainloader) and folder paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; protected set; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    /// <summary>A loaded plug-in: its attribute and its instance. A host may make one for another mod to mark it present.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; } = "";
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; set; } = Array.Empty<BepInIncompatibility>();
        public PluginInfo() { }
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance = null) { Metadata = metadata; Instance = instance; }
        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : "plugin";
    }

    /// <summary>
    /// Folders. The root (BepInExRootPath) is a "BepInEx" folder under the current directory unless a host sets it,
    /// for instance to a temporary folder in tests; ConfigPath is its "config" folder.
    /// </summary>
    public static class Paths
    {
        static string s_Root;
        public static string BepInExRootPath
        {
            get => s_Root ??= Path.Combine(Environment.CurrentDirectory, "BepInEx");
            set => s_Root = value;
        }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string GameRootPath => Environment.CurrentDirectory;
        public static string ManagedPath => Path.Combine(GameRootPath, "Game_Data", "Managed");
        public static string ExecutablePath => Path.Combine(GameRootPath, "Game.exe");
        public static string ProcessName => "Game";
    }

    /// <summary>
    /// Base of a plug-in. Made as a component (AddComponent): its constructor reads the type's [BepInPlugin], registers the
    /// plug-in in Chainloader.PluginInfos under its GUID (or fills in Instance of the entry a host put there), opens its
    /// config file "&lt;GUID&gt;.cfg" in Paths.ConfigPath and makes its log source named after the plug-in.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info == null)
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo(meta);
            info.Metadata ??= meta;
            info.Instance = this;
            info.Location = GetType().Assembly.Location;
            info.Dependencies = GetType().GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
            info.Incompatibilities = GetType().GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray();
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loaded plug-ins by GUID. Plug-ins register themselves when made; a host may add or clear entries.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(p => p.Instance).Where(p => p).ToList();
        public static GameObject ManagerObject { get; set; }
    }
}
