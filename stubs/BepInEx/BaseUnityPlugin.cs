// Stand-in for BepInEx's plug-in base, attribute and paths, not the real BepInEx: gives a plug-in a config read from
// its .cfg file under Paths.ConfigPath and a logger that prints to the console.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Read from <GUID>.cfg when it exists, never written: the host sets values through Config[section, key].
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            string name = info?.Name ?? GetType().Name;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? name) + ".cfg"));
            Logger = new ManualLogSource(name);
            // BepInEx's console line: the level padded to 7, then the source.
            Logger.LogEvent += (_, e) => Console.WriteLine($"[{e.Level,-7}:{e.Source.SourceName}] {e.Data}");
        }
    }
}
