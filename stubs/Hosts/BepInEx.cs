/*
 * Stand-in for the BepInEx plug-in loader, not the loader: BepInPlugin, BaseUnityPlugin with
 * Logger and Config, a .cfg file under Paths.ConfigPath, and Chainloader, which loads the newest
 * plug-in of each GUID. Harmony is the real package; UnpatchSelf, a HarmonyX call that BepInEx
 * ships, is handed on to UnpatchAll(Id).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID, Name;
        public Version Version;
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }
    public static class Paths {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}
namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console, while BepInEx passes each message through its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info : " + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning : " + source + "] " + data); }
    }
}
namespace BepInEx.Configuration {
    public abstract class ConfigEntryBase {
        public string Section, Key, Description;
        internal abstract string Text { get; }
    }
    public class ConfigEntry<T> : ConfigEntryBase {
        internal ConfigFile file;
        T value;
        /// <summary>
        /// Setting the value saves the file at once.
        /// </summary>
        public T Value {
            get { return value; }
            set { this.value = value; file.Save(); }
        }
        internal override string Text { get { return Convert.ToString(value); } }
        /// <summary>
        /// Convert.ChangeType cannot turn a string into an enum, so an enum entry throws
        /// InvalidCastException here, while BepInEx reads enums and other types through its own
        /// TOML converters.
        /// </summary>
        internal void Read(string text) { value = (T)Convert.ChangeType(text, typeof(T)); }
    }
    public class ConfigFile {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        /// <summary>
        /// Binding the same section and key a second time adds another entry and writes the key
        /// twice, while BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            ConfigEntry<T> entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description };
            string text;
            if (saved.TryGetValue(section + "." + key, out text)) entry.Read(text);
            else entry.Read(Convert.ToString(defaultValue));
            entries.Add(entry);
            Save();
            return entry;
        }
        internal void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            List<string> lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section)) {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section) lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + entry.Text, "" });
            }
            File.WriteAllLines(path, lines);
        }
    }
}
namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static GameObject ManagerObject;
        /// <summary>
        /// Adds to the manager object, from the assembly, one plug-in per GUID: the one with the
        /// highest version.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly) {
            if (!ManagerObject) {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            var plugins = assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            foreach (var same in plugins.GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID)) {
                Type newest = same.OrderByDescending(t => t.GetCustomAttribute<BepInPlugin>().Version).First();
                BepInPlugin info = newest.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine("[Info : BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(newest));
            }
            return loaded;
        }
    }
}
namespace BepInEx {
    public static class HarmonyExtensions {
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
