// Stand-in for the BepInEx loader (assembly BepInEx), not BepInEx itself: only the members that
// CyteNo, the example and the tests call, written from those calls. Loader.Start is the loader's
// start: it adds each plug-in in BepInEx/plugins of the game folder to one GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Loader.ConfigFolder, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Loader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        internal static string ConfigFolder;

        // Each plug-in's config is BepInEx/config/<GUID>.cfg in the game folder.
        public static void Start(string gameFolder)
        {
            ConfigFolder = Path.Combine(gameFolder, "BepInEx", "config");
            var manager = new GameObject("BepInEx_Manager");
            // Only .dll files directly in the plugins folder load here, in the order the folder
            // lists them. BepInEx also searches its subfolders and orders plug-ins by the
            // dependencies they declare.
            foreach (var dll in Directory.GetFiles(Path.Combine(gameFolder, "BepInEx", "plugins"), "*.dll"))
                foreach (var type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    manager.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // [Section] and Key = Value lines; an entry that the file lacks is added to it with its description.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        string lastSection;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) lastSection = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) values[lastSection + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (values.TryGetValue(section + "." + key, out var text))
                return new ConfigEntry<T>((T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                                                               : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, (section == lastSection ? "" : $"[{section}]\n") + $"## {description}\n{key} = {defaultValue}\n\n");
            lastSection = section;
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Value has no setter here. In BepInEx, setting a ConfigEntry's Value changes it and the
        /// config file can save the new value.
        /// </summary>
        public T Value { get; }
    }
}
