// Stand-in for BepInEx 6 (IL2CPP): the plugin loader that hosts the plugin in the game. No registry
// serves it, so this holds only what the plugin calls (plugin base, attributes, an ini-style config
// file, keyboard shortcuts, logging, the chainloader's plugin list) plus the loading the host needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Configuration;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Folder of the plugins' cfg files; set by the host.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, whereas BepInEx's attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        /// <summary>Loading order is the host's to give here.</summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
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

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }

        internal ConfigFile File;
        internal string Description;

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T value)
        {
            _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                bool changed = !EqualityComparer<T>.Default.Equals(_value, value);
                _value = value;
                // This stub saves on every set, even when the value is unchanged; BepInEx's
                // ConfigEntry returns early on an equal value, so saving and SettingChanged only
                // follow a real change.
                File.Save();
                if (changed)
                    SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => ConfigFile.ToText(_value);

        public override void SetSerializedValue(string text) => Value = ConfigFile.FromText(text, _value);
    }

    /// <summary>
    /// An ini-style file: "[Section]" lines, "## description" comments and "Key = value" lines.
    /// Keys read from the file that nothing has bound yet are written back as they were.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<(string Section, string Key)> _order = new();
        private readonly Dictionary<(string, string), string> _stored = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!System.IO.File.Exists(path))
                return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    Remember((section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim());
                }
            }
        }

        /// <summary>The bound entry under section and key, or null.</summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.TryGetValue((section, key), out var entry) ? entry : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var id = (section, key);
            if (_entries.TryGetValue(id, out var existing))
                return (ConfigEntry<T>)existing;
            var value = _stored.TryGetValue(id, out var text) ? FromText(text, defaultValue) : defaultValue;
            var entry = new ConfigEntry<T>(value) { File = this, Description = description, Definition = new ConfigDefinition(section, key) };
            _entries[id] = entry;
            Remember(id, null);
            Save();
            return entry;
        }

        /// <summary>Drops the entry; the file loses it at the next save.</summary>
        public bool Remove(ConfigDefinition definition)
        {
            var id = (definition.Section, definition.Key);
            _order.Remove(id);
            _stored.Remove(id);
            return _entries.Remove(id);
        }

        private void Remember((string, string) id, string text)
        {
            if (!_order.Contains(id))
                _order.Add(id);
            _stored[id] = text;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using var w = new StreamWriter(_path);
            foreach (var section in _order.Select(id => id.Section).Distinct())
            {
                w.WriteLine($"[{section}]");
                w.WriteLine();
                foreach (var id in _order.Where(id => id.Section == section))
                {
                    if (_entries.TryGetValue(id, out var entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            w.WriteLine("## " + entry.Description);
                        w.WriteLine($"{id.Key} = {entry.GetSerializedValue()}");
                    }
                    else
                        w.WriteLine($"{id.Key} = {_stored[id]}");
                    w.WriteLine();
                }
            }
        }

        internal static string ToText<T>(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>The text converted to T, or the fallback when it doesn't convert.</summary>
        internal static T FromText<T>(string text, T fallback)
        {
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut))
                    return (T)(object)KeyboardShortcut.Deserialize(text);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return fallback;
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Configuration
{
    /// <summary>A main key with modifier keys; text form "LeftControl + F3", modifiers first.</summary>
    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() =>
            MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            string.Join(" + ", Modifiers.Append(MainKey).Select(k => k.ToString()));

        /// <summary>Parses the text form; text that doesn't parse gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (var part in (text ?? "").Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key))
                    return Empty;
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[^1], keys.Take(keys.Count - 1).ToArray());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();

        /// <summary>Loaded plugins by GUID.</summary>
        public Dictionary<string, BasePlugin> Plugins { get; } = new();

        /// <summary>Creates each plugin type in the given order, lists it, then calls Load.</summary>
        public void Load(params Type[] pluginTypes)
        {
            // Types are loaded in exactly the order given, and BepInDependency is ignored;
            // BepInEx's chainloader orders plugins by their declared dependencies.
            foreach (var type in pluginTypes)
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                Plugins[type.GetCustomAttribute<BepInPlugin>().GUID] = plugin;
                plugin.Load();
            }
        }
    }
}
