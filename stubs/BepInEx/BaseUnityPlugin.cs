// Stand-in for BepInEx 5's BaseUnityPlugin, PluginInfo and the plugin attributes: not the real BepInEx,
// only the members this project uses.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plugin class: a component of the chainloader's manager object, with its own config file and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    /// <summary>What the chainloader knows of one loaded plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        /// <summary>The plugin's .dll file.</summary>
        public string Location { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>Marks a plugin class: its unique id, its shown name and its version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that does not parse is null, as BepInEx leaves it.
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    /// <summary>Another plugin this one needs (hard) or can use (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }
}
