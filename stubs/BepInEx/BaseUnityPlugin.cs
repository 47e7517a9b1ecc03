// Stand-in for the BepInEx plug-in loader (BepInEx): the plug-in base class, its attributes and the
// config folder. Not the loader; just enough for the plug-in to run.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        // The loader creates both before Awake, from the class's [BepInPlugin].
        protected BaseUnityPlugin()
        {
            object[] attrs = GetType().GetCustomAttributes(typeof(BepInPlugin), false);
            if (attrs.Length == 0)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            BepInPlugin info = (BepInPlugin)attrs[0];
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Kept as the string given, whereas BepInEx parses the version text into a System.Version.
        /// </summary>
        public string Version { get; private set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; private set; }

        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }

        /// <summary>
        /// Flags must be passed here, whereas BepInEx's constructor defaults it to HardDependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        private static string _configPath;

        // Settable by the host; until then <current dir>/BepInEx/config.
        public static string ConfigPath
        {
            get { return _configPath ?? Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config"); }
            // Public here so a host can point it elsewhere, whereas BepInEx's own setter is
            // private.
            set { _configPath = value; }
        }
    }
}
