// Stand-in for BepInEx: the plugin base class with its Config, Logger and Info, the plugin
// attributes, Paths, the config file with its entries and keyboard shortcuts, and the loader
// call that the host makes in BepInEx's place.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Provides plugin attributes and a plugin base class whose constructor builds Info, Logger and
    /// Config from its BepInPlugin attribute. A loader adds the plugin as a component while it
    /// exposes the DLL path to that constructor. There is console logging and an ini-style config
    /// file that keeps stored keys nobody binds and rewrites the whole file on each bind or change.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here, so no load order or missing dependency is checked. BepInEx
        /// records it, loads dependencies first, and skips plugins whose hard dependencies are
        /// missing.
        /// </summary>
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = Bootstrap.Chainloader.s_location ?? GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string s_location;

        /// <summary>Adds the plugin to the manager object, its DLL having been loaded from location.</summary>
        public static BaseUnityPlugin LoadPlugin(GameObject manager, Type pluginType, string location)
        {
            s_location = location;
            try
            {
                return (BaseUnityPlugin)manager.AddComponent(pluginType);
            }
            finally
            {
                s_location = null;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private readonly T m_default;
        private T m_value;

        internal ConfigEntry(ConfigFile file, T defaultValue, T value)
        {
            m_file = file;
            m_default = defaultValue;
            m_value = value;
        }

        /// <summary>A new value is written to the file at once.</summary>
        public T Value
        {
            get => m_value;
            // The file is saved on a change, but no SettingChanged event is raised, unlike
            // BepInEx's ConfigEntry.
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
            }
        }

        internal override string Serialized => ConfigFile.Write(m_value);
        internal override string DefaultSerialized => ConfigFile.Write(m_default);
        internal override Type SettingType => typeof(T);
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_stored = new Dictionary<(string, string), string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            m_path = path;
            m_owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) m_stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The file's value when it has one that reads as a T, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_stored.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)Read(text, typeof(T));
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            var entry = new ConfigEntry<T>(this, defaultValue, value) { Section = section, Key = key, Description = description };
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case IFormattable n: return n.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Only string, bool, int, float and KeyboardShortcut are read here. BepInEx's converter
        /// also reads enums and other types; here those throw, and Bind falls back to the default.
        /// </summary>
        private static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new NotSupportedException(type.Name);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
            sb.AppendLine("## Plugin GUID: " + m_owner.GUID);
            var bound = m_entries.ToDictionary(e => (e.Section, e.Key));
            var keys = bound.Keys.Union(m_stored.Keys).Distinct().OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            string section = null;
            foreach ((string Section, string Key) k in keys)
            {
                if (k.Section != section)
                {
                    section = k.Section;
                    sb.AppendLine().AppendLine("[" + section + "]");
                }
                sb.AppendLine();
                if (bound.TryGetValue(k, out ConfigEntryBase e))
                {
                    sb.AppendLine("## " + e.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + e.DefaultSerialized);
                    sb.AppendLine(k.Key + " = " + e.Serialized);
                }
                else
                {
                    sb.AppendLine(k.Key + " = " + m_stored[k]);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>The main key goes down this frame while every modifier is held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString() => m_keys == null ? "" : string.Join(" + ", m_keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut() : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
