// Stand-in for BepInEx's configuration: ConfigFile reading and writing the plug-in's .cfg, and its entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file whose keys are not bound yet; Bind takes them, Save keeps the rest.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object gate = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (gate)
            {
                var existing = entries.FirstOrDefault(e => e.Definition.Equals(configDefinition));
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(
                        $"{configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries.Add(entry);
                if (orphans.TryGetValue(configDefinition, out string text))
                {
                    orphans.Remove(configDefinition);
                    entry.SetSerializedValue(text);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (gate)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                    catch (ArgumentException) { continue; }
                    string value = line.Substring(eq + 1).Trim();
                    var entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                if (owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine();
                    sb.Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
                }
                var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append(']').AppendLine();
                    foreach (var entry in entries.Where(e => e.Definition.Section == section))
                    {
                        sb.AppendLine();
                        entry.WriteDescription(sb);
                        sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                    }
                    foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                        sb.AppendLine().Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).AppendLine();
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            // Handler exceptions propagate here to whoever set the value, whereas BepInEx calls
            // each SettingChanged handler separately and logs any exception it throws.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            foreach (string part in new[] { section, key })
                if (part == null || part.Trim() != part || part.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                    throw new ArgumentException($"Invalid config section or key: '{part}'.");
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// In this stub a null description becomes empty text, unlike BepInEx, which throws
        /// ArgumentNullException; there is also no acceptable-values or tags argument.
        /// </summary>
        public ConfigDescription(string description) => Description = description ?? "";
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            foreach (string line in Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                sb.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
            sb.Append("# Setting type: ").Append(SettingType.Name).AppendLine();
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).AppendLine();
            // Enum entries get only the list of names here; BepInEx also notes, for [Flags] enums,
            // that several values can be combined with commas, and it lists the AcceptableValues
            // when a description sets them.
            if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).AppendLine();
        }

        protected void OnSettingChanged() => ConfigFile?.OnSettingChanged(this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => value = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                // The new value is not clamped in this stub, since descriptions carry no
                // acceptable values; BepInEx first clamps it to the description's AcceptableValues
                // and only then compares.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // The text form of each setting type in the .cfg file.
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Unity's Color, Vector2, Vector3, Vector4 and Quaternion are not convertible here, so
        /// Bind throws for them, whereas BepInEx supports them.
        /// </summary>
        internal static bool CanConvert(Type t)
            => t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(KeyboardShortcut)
               || (typeof(IConvertible).IsAssignableFrom(t) && t.IsPrimitive) || t == typeof(decimal);

        internal static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (t.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object ConvertToValue(string text, Type t)
        {
            if (t == typeof(string)) return text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
