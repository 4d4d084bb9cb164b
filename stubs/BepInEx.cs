// Stand-in for the BepInEx 6 IL2CPP mod loader (BepInEx, BepInEx.Logging, BepInEx.Unity.IL2CPP): just the
// members this plug-in and its host example use. The host sets the paths and fills the loader's plug-in table.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency, SoftDependency }
        public BepInDependency(string guid, DependencyFlags flags) => (DependencyGUID, Flags) = (guid, flags);
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public object Instance { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The log is named after the plug-in's BepInPlugin name, as the loader does.
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        /// <summary>Loaded plug-ins by guid; the host fills it.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}
