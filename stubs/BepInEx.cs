// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, the plug-in base class, the plug-in's
// config file and its log, with the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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
        /// <summary>
        /// Version stays the text given; BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>
        /// As BepInEx does, the plug-in's config is BepInEx/config/&lt;GUID&gt;.cfg under the game
        /// folder, which is the working directory.
        /// </summary>
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(
                Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), info);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Value is read-only in this stub; in BepInEx it can be set, which raises the file's
        /// SettingChanged and saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>
    /// Reads the settings written in the file; a setting missing from it is added with its
    /// section, description and default, and the file is written again.
    /// </summary>
    public sealed class ConfigFile
    {
        private sealed class Entry
        {
            public string Section, Key, Value, Description, Type, Default;
        }

        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly List<Entry> entries = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path))
                return;

            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    entries.Add(new Entry
                    {
                        Section = section,
                        Key = line.Substring(0, split).Trim(),
                        Value = line.Substring(split + 1).Trim()
                    });
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            var defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (typeof(T) == typeof(bool))
                defaultText = defaultText.ToLowerInvariant();

            var missing = entry == null;
            if (missing)
            {
                entry = new Entry { Section = section, Key = key, Value = defaultText };
                entries.Add(entry);
            }

            entry.Description = description;
            entry.Type = typeof(T).Name;
            entry.Default = defaultText;
            if (missing)
                Save();

            try
            {
                return new ConfigEntry<T>((T)Convert.ChangeType(entry.Value, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                return new ConfigEntry<T>(defaultValue);
            }
        }

        private void Save()
        {
            var lines = new List<string>
            {
                $"## Settings file was created by plugin {owner.Name} v{owner.Version}",
                $"## Plugin GUID: {owner.GUID}",
                ""
            };
            foreach (var section in entries.Select(e => e.Section).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    if (entry.Description != null)
                    {
                        lines.Add($"## {entry.Description}");
                        lines.Add($"# Setting type: {entry.Type}");
                        lines.Add($"# Default value: {entry.Default}");
                    }
                    lines.Add($"{entry.Key} = {entry.Value}");
                    lines.Add("");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to the console as BepInEx does: level, then the source name.</summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Lines go straight to the console, unlike BepInEx, where the source raises LogEvent for
        /// its listeners, such as the console and the disk log.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
