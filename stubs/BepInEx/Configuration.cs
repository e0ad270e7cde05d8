// Stand-in for the BepInEx loader: config entries saved in a .cfg file ("[Section]", "Key = value").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) => (_min, _max) = (minValue, maxValue);

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// This stub keeps only the acceptable values and drops the description and tags, unlike
        /// BepInEx, which stores both on the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
            => AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _range;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value, AcceptableValueBase range)
        {
            (_file, _range) = (file, range);
            _value = Clamped(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Load(string text) => _value = Clamped((T)ConfigFile.Read(text, typeof(T)));
        private T Clamped(T v) => _range != null ? (T)_range.Clamp(v) : v;
    }

    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly Dictionary<(string, string), (object, Func<object>)> _entries = new Dictionary<(string, string), (object, Func<object>)>();
        // Every saved value, so unbound ones are written back too.
        private readonly SortedDictionary<(string, string), string> _saved = new SortedDictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (_lock)
            {
                if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old.Item1;
                var entry = new ConfigEntry<T>(this, defaultValue, configDescription?.AcceptableValues);
                if (_saved.TryGetValue((section, key), out string text))
                {
                    try { entry.Load(text); }
                    catch (Exception) { }
                }
                _entries[(section, key)] = (entry, () => entry.Value);
                Save();
                return entry;
            }
        }

        /// <summary>
        /// Only "Key = value" lines under section headers are written here, unlike BepInEx, which
        /// also writes each setting's description, type and default value as comment lines.
        /// </summary>
        public void Save()
        {
            lock (_lock)
            {
                foreach (var e in _entries) _saved[e.Key] = Write(e.Value.Item2());
                var sb = new StringBuilder();
                string section = null;
                foreach (var kv in _saved)
                {
                    if (kv.Key.Item1 != section) sb.Append(section == null ? "" : "\n").Append('[').Append(section = kv.Key.Item1).Append("]\n");
                    sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        private static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable n: return n.ToString(null, CultureInfo.InvariantCulture);
                case string s: return s.Replace("\n", " ");
                default: return value?.ToString() ?? "";
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => (MainKey, _modifiers) = (mainKey, modifiers);

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>
        /// This stub checks only that the listed modifiers are held, unlike BepInEx, which also
        /// rejects the press while another modifier key not in the shortcut is down.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name makes Enum.Parse throw here, unlike BepInEx, which catches the
        /// failure, logs it and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "Not set")
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
