// Stand-in for BepInEx's plug-in side: the [BepInPlugin]/[BepInDependency] attributes, PluginInfo and
// BaseUnityPlugin, whose constructor hands the new component its Logger, Info and Config before Awake runs.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public Type Type { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(type.FullName + " has no [BepInPlugin] attribute");
            Info = Loader.TakePending(type) ?? new PluginInfo { Metadata = meta, Location = type.Assembly.Location, Type = type };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            // When Paths.ConfigPath is null, this stub falls back to BepInEx/config under the
            // current directory, whereas BepInEx itself combines Paths.ConfigPath directly and
            // would fail on a null path.
            string configDir = Paths.ConfigPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Config = new ConfigFile(Path.Combine(configDir, meta.GUID + ".cfg"), false);
        }
    }
}
