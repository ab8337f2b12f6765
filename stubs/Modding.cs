// Stand-in for the host: the parts of the mod loader (BepInEx) and the mod API (R2API) that the
// plug-in calls. Not the real libraries.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }
    public sealed class PluginInfo { public string Location; }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Where the host loaded each plug-in from, by GUID; else the plug-in assembly's own file.
        public static readonly Dictionary<string, string> Locations = new Dictionary<string, string>();
        protected BaseUnityPlugin()
        {
            var plugin = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = Locations.TryGetValue(plugin.GUID, out var l) ? l : GetType().Assembly.Location };
            Logger = new Logging.ManualLogSource(plugin.Name);
        }
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) { RoR2.GameHost.Tokens[key] = value; }
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        // Pairs of (type whose initializers wait, type they wait for).
        internal static readonly List<KeyValuePair<Type, Type>> Injected = new List<KeyValuePair<Type, Type>>();
        public static void InjectDependency(Type dependent, Type dependency) { Injected.Add(new KeyValuePair<Type, Type>(dependent, dependency)); }
    }
}
