// Stand-in for BepInEx (plug-in attribute and base class, config files, log sources), written for this project's build.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
    }

    public static class Paths
    {
        // stand-in: settable.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set up from the class's [BepInPlugin], as the loader would.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Bound entries (in bind order, for the file) and the raw text of file keys nothing has bound.
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        Dictionary<(string, string), string> orphans = new();
        readonly BepInPlugin owner;
        bool reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            (ConfigFilePath, owner) = (Path.GetFullPath(configPath), ownerMetadata);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var configDefinition = new ConfigDefinition(section, key);
            var id = (section, key);
            // Binding the same key again hands back the same entry (same type only).
            if (entries.TryGetValue(id, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"{configDefinition} is already bound as {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[id] = entry;
            // A value already in the file wins over the default.
            if (orphans.Remove(id, out var text)) entry.Load(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine($"## Settings of {owner.Name} {owner.Version} (plug-in {owner.GUID})").AppendLine();
            foreach (var section in entries.Keys.Concat(orphans.Keys).Select(k => k.Item1).Distinct().ToList())
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section)) entry.Write(sb);
                foreach (var (id, text) in orphans.Where(o => o.Key.Item1 == section)) sb.AppendLine($"{id.Item2} = {text}").AppendLine();
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Bound entries take the file's values (raising SettingChanged when they change); other keys are kept.
        public void Reload()
        {
            var read = new Dictionary<(string, string), string>();
            var section = "";
            // A missing file reads as empty here, so Reload keeps bound values and clears the
            // orphans. BepInEx instead reads the file with File.ReadAllLines and throws
            // FileNotFoundException.
            foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>())
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (eq > 0) read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            reloading = true;
            try
            {
                foreach (var (id, text) in read)
                    if (entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(text);
                orphans = read.Where(r => !entries.ContainsKey(r.Key)).ToDictionary(r => r.Key, r => r.Value);
            }
            finally { reloading = false; }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // The entry is dropped here and the arguments carry no data. In BepInEx,
            // SettingChangedEventArgs names the changed entry as ChangedSetting.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            if (SaveOnConfigSet && !reloading) Save();
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        // Names must survive a round trip through the file.
        public ConfigDefinition(string section, string key) => (Section, Key) = (Check(section), Check(key));

        static string Check(string name) => name != null && name == name.Trim() && name.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) < 0
            ? name : throw new ArgumentException($"Config section/key '{name}' is empty-padded or holds = [ ] or a line break");

        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public static ConfigDescription Empty { get; } = new("");
        public string Description { get; } = description ?? "";
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            (MinValue, MaxValue) = (minValue, maxValue);
        }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase(Type settingType, ConfigFile configFile, ConfigDefinition definition, ConfigDescription description, object defaultValue)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description ?? ConfigDescription.Empty;
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue);

        // Text that does not parse leaves the value as it is.
        public void SetSerializedValue(string value) { if (TryParse(value, out var parsed)) BoxedValue = parsed; }

        protected bool TryParse(string text, out object value)
        {
            try { value = ConfigText.Read(text, SettingType); return true; }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                new ManualLogSource("Config").LogWarning($"{Definition}: can't read '{text}' as {SettingType.Name}; keeping {GetSerializedValue()}");
                value = null;
                return false;
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        internal abstract void Load(string text);

        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigText.Write(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            sb.AppendLine($"{Definition.Key} = {GetSerializedValue()}").AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(typeof(T), configFile, definition, description, defaultValue) => value = (T)ClampValue(defaultValue);

        // Clamped; only a real change raises SettingChanged (and saves).
        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs());
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        // The file's value at bind time, taken quietly.
        internal override void Load(string text) { if (TryParse(text, out var parsed)) value = (T)ClampValue(parsed); }
    }

    public sealed class SettingChangedEventArgs : EventArgs { }

    // Value <-> file text (invariant culture; strings escaped onto one line).
    static class ConfigText
    {
        public static string Write(object value) => value switch
        {
            null => "",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var c => c });
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here; BepInEx's LogLevel also has None, Fatal, Message, Debug and
    /// All.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource(string sourceName)
    {
        // stand-in: every line logged (level, source, text).
        public static event Action<string, string, string> Logged;

        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data)
        {
            var text = data?.ToString() ?? "null";
            // Written straight to standard output here, whereas BepInEx hands log events to its
            // registered listeners, such as the console and the log file.
            Console.Out.WriteLine($"[{level,-7}:{SourceName,8}] {text}");
            Logged?.Invoke(level.ToString(), SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
