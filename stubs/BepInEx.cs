// Stand-in for the BepInEx loader (BepInEx.dll): the plugin base class and its attributes, .cfg config files and
// log sources, kept plain. The host (example/, tests/) sets Paths.ConfigPath and adds the plugin to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The Version argument is dropped here, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are ignored; the real loader uses the dependency GUID and flags to order
        /// plugins and to skip one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) {
            SourceName = sourceName;
        }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Writes straight to the console, where BepInEx hands each message to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string section, string key), string> orphans = new(); // in the file, not bound yet

        public ConfigFile(string configPath, bool saveOnInit) {
            path = configPath;
            string section = "";
            if (File.Exists(path)) {
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim())) {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (equals > 0 && !line.StartsWith("#")) orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        // a value already in the file wins over the default; a key bound twice gives the same entry
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, defaultValue, description);
            if (orphans.TryGetValue((section, key), out var text)) entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            orphans.Remove((section, key));
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Save() {
            var text = new StringBuilder();
            foreach (var section in entries.Keys.Concat(orphans.Keys).Select(k => k.section).Distinct().OrderBy(s => s, StringComparer.Ordinal)) {
                text.Append($"[{section}]\n\n");
                foreach (var pair in entries.Where(p => p.Key.section == section)) {
                    if (pair.Value.Description != "") text.Append($"## {pair.Value.Description}\n");
                    text.Append($"{pair.Key.key} = {pair.Value.Text}\n\n");
                }
                foreach (var pair in orphans.Where(p => p.Key.section == section)) text.Append($"{pair.Key.key} = {pair.Value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase {
        public string Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, string description) {
            this.file = file;
            value = defaultValue;
            Description = description;
        }

        public T Value {
            get => value;
            set {
                this.value = value;
                file.Save();
            }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
