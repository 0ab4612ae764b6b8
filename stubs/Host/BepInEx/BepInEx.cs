// Stands in for the BepInEx loader: the plug-in attribute, Paths.GameRootPath, BasePlugin with the log the loader
// gives each plug-in, and ManualLogSource writing to the console as the loader's console does (debug lines are
// filtered out there by default).
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        /// <summary>The folder of the game's executable; the loader sets it at startup.</summary>
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>The loader names each plug-in's log after its <see cref="BepInPlugin"/> name.</summary>
        protected BasePlugin()
            => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) { }

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
