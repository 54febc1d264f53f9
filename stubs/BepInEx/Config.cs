// Stands in for the BepInEx loader's configuration: settings bound by a plug-in and kept in
// BepInEx/config/<GUID>.cfg as "[Section]" and "Key = Value" lines, read back on the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();

        internal ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var known = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            // A value edited in the file counts; one that does not parse leaves the default.
            if (read.TryGetValue(section + "\n" + key, out text))
                try { entry.Load((T)FromText(typeof(T), text)); } catch (Exception) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, with no plug-in header and no "# Setting type" line.
        /// Keys read from the file but never bound are lost on save, whereas BepInEx keeps them as
        /// orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.Select(e => e.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Where(x => x.Section == section))
                {
                    var d = e.Description;
                    if (d != null && !string.IsNullOrEmpty(d.Description))
                        foreach (var line in d.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    if (d != null && d.AcceptableValues != null) sb.Append("# Acceptable values: ").Append(d.AcceptableValues.Text).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ToText(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

        internal static string ToText(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value == null ? "" : value.ToString();
        }

        private static object FromText(Type type, string text)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
        public object DefaultValue { get; protected set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file; Section = section; Key = key; Description = description;
            DefaultValue = defaultValue; value = defaultValue;
        }

        public override object BoxedValue => value;

        // A value outside the acceptable ones is replaced by the default; a set value is saved at once.
        public T Value
        {
            get { return value; }
            set { Load(value); file.Save(); }
        }

        internal void Load(T v)
        {
            var allowed = Description?.AcceptableValues;
            // A value outside the list falls back to the default here. In BepInEx, a list clamps
            // it to its first acceptable value instead.
            value = allowed == null || allowed.IsValid(v) ? v : (T)DefaultValue;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, while BepInEx keeps them in the description's Tags.
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract bool IsValid(object value);
        internal abstract string Text { get; }
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        internal override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);
        internal override string Text => string.Join(", ", AcceptableValues.Select(v => ConfigFile.ToText(v)));
    }

    // Pressed when its main key goes down this frame while every modifier is held.
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
