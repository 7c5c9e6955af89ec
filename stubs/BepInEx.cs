// Stand-in for BepInEx's core (BepInEx, BepInEx.Bootstrap): the plug-in attribute and base class,
// the folder paths the host sets before plug-ins load, and a chainloader that loads every
// [BepInPlugin] class from the DLLs under the plugins folder onto its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info);
        }
    }

    /// <summary>Set by the host before plug-ins load.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string ExecutablePath { get; set; }
        public static string ManagedPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static string PatcherPluginPath { get; set; }
        public static string BepInExAssemblyDirectory { get; set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loads, registers and starts every plug-in class found in the DLLs under the folder.</summary>
        public static void LoadPlugins(string pluginsDir)
        {
            if (!Directory.Exists(pluginsDir)) return;
            foreach (string dll in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is ReflectionTypeLoadException)
                {
                    Log.LogInfo("Skipping " + dll + ": not a plug-in assembly (" + e.GetType().Name + ").");
                    continue;
                }
                int found = 0;
                foreach (Type t in types)
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || PluginInfos.ContainsKey(meta.GUID)) continue;
                    found++;
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    var info = new PluginInfo { Metadata = meta, Location = dll };
                    PluginInfos[meta.GUID] = info;
                    var go = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(t);
                }
                if (found == 0) Log.LogInfo("Skipping " + dll + ": no plug-in class in it.");
            }
        }
    }
}
