// Stand-in for BepInEx's Paths, the BepInPlugin/BepInDependency attributes and BaseUnityPlugin.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; private set; }

        /// <summary>Stand-in only: the host points at its BepInEx folder; ConfigPath becomes root/config.</summary>
        public static void SetRoot(string bepInExRoot)
        {
            ConfigPath = Path.Combine(Path.GetFullPath(bepInExRoot), "config");
        }
    }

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
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The GUID and flags are thrown away here; BepInEx keeps them as properties and its
        /// chainloader uses them to order loading and to skip plugins missing a hard dependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            if (Paths.ConfigPath == null) throw new InvalidOperationException("Paths.SetRoot must be called before a plugin is created");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }
    }
}
