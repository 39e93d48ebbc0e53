// Stand-in for the BepInEx 5 plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// attribute and base class, the .cfg settings file and the console log. Not BepInEx; just enough for the plug-in to run.
// The host's part loads a plug-in as the loader does: `new GameObject("BepInEx").AddComponent<Plugin>()` (the base
// constructor sets Config, Logger and Info, then Awake runs). The cfg goes to `<Paths.ConfigPath>/<GUID>.cfg`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
            (this.GUID, this.Name) = (GUID, Name);
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets ConfigPath itself from its install folder and offers no public setter. This
        /// stub lets any code set it and defaults it to BepInEx/config under the current directory.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        // Bound entries in bind order, and entries read from the file but not bound yet (raw text).
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) { Reload(); }
            else if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding the same section and key again returns the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue((section, key), out var bound)) { return (ConfigEntry<T>)bound; }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description ?? new ConfigDescription(""));
            if (orphans.TryGetValue((section, key), out string text))
            {
                entry.SetSerialized(text);
                orphans.Remove((section, key));
            }
            entries.Add((section, key), entry);
            Save();
            return entry;
        }

        // Reads the file again: bound entries take its values, the rest is kept as it is.
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) { continue; }
                var k = (section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(k, out var entry)) { entry.SetSerialized(value); }
                else { orphans[k] = value; }
            }
        }

        // Writes every entry, bound or only read, section by section.
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            var sections = entries.Keys.Concat(orphans.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var e in entries.Values.Where(e => e.Definition.Section == section))
                {
                    e.Describe(sb);
                    sb.AppendLine(e.Definition.Key + " = " + e.Serialized).AppendLine();
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine(o.Key.Item2 + " = " + o.Value).AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Invariant text for a value: bool as true/false, numbers shortest round-trip.
        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description, acceptableValues, tags);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description) =>
            (ConfigFile, Definition, Description) = (file, definition, description);

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string text);
        internal abstract void Describe(StringBuilder sb);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            value = Accept(defaultValue);
        }

        public T DefaultValue { get; }

        // Setting a value applies the acceptable-value rule and saves the file.
        public T Value
        {
            get => value;
            set
            {
                this.value = Accept(value);
                ConfigFile.Save();
            }
        }

        internal override string Serialized => ConfigFile.ToText(value);

        // Unparsable text gives the default.
        internal override void SetSerialized(string text)
        {
            // On text it cannot parse, BepInEx logs a warning and keeps the entry's current value.
            // This stub logs nothing and falls back to DefaultValue. It also converts with
            // Convert.ChangeType instead of BepInEx's own type converter, so a string never
            // converts to an enum or another type Convert does not handle: the
            // InvalidCastException is caught and the default is kept.
            try { value = Accept((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { value = DefaultValue; }
        }

        internal override void Describe(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Split('\n')) { sb.AppendLine("## " + line.TrimEnd('\r')); }
            }
            sb.AppendLine("# Setting type: " + typeof(T).Name);
            sb.AppendLine("# Default value: " + ConfigFile.ToText(DefaultValue));
            if (Description.AcceptableValues != null) { sb.AppendLine(Description.AcceptableValues.ToDescriptionString()); }
        }

        // The entry keeps what the rule's Clamp gives: a range clamps, a list gives its first value.
        T Accept(T v)
        {
            var rule = Description.AcceptableValues;
            return rule == null ? v : (T)rule.Clamp(v);
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when the minimum is greater than the maximum. This stub accepts any pair
        /// without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) { return MinValue; }
            if (MaxValue.CompareTo(v) < 0) { return MaxValue; }
            return v;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx throws on a null or empty list. This stub accepts one, and an empty list then
        /// fails only in Clamp, where AcceptableValues[0] throws IndexOutOfRangeException.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.ToText(v)));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written, for the host's part.
        public static event Action<string> Written;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ": " + SourceName + "] " + data;
            Console.Out.WriteLine(line);
            Written?.Invoke(line);
        }
    }
}
