// Stand-in for the BepInEx 5 mod loader, which no registry serves: the plug-in attribute and
// base class, a console log source, and a plain config file of [section] and Key = value lines.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Where plug-ins' config files go; settable here, BepInEx/config by default.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes lines such as "[Info   :PeakStickers] text" to the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only changes the property. BepInEx's own ConfigEntry also raises
        /// SettingChanged and, with SaveOnConfigSet on by default, saves the file.
        /// </summary>
        public T Value { get; set; }

        internal override string Text => Value is bool flag
            ? (flag ? "true" : "false")
            : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string path;
        // Values read from the file, by section and key.
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The value the file holds for the key, else the default (also when it can't be read as
        /// a T). The file is then written again with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Every call makes a new entry, so binding the same section and key twice adds the key
            // to the file twice. BepInEx instead returns the entry already bound for that section
            // and key.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (written.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    Console.WriteLine($"[Warning:  BepInEx] {key} = {text} is not a {typeof(T).Name}; using {defaultValue}");
                }
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"{entry.Key} = {entry.Text}");
                    writer.WriteLine();
                }
            }
        }
    }
}
