/*
 * Stand-in for the mod loader (BepInEx) and the one call of its Harmony fork that the plug-in uses.
 * A plug-in is a behaviour named by its BepInPlugin attribute, with a config file under
 * Paths.ConfigPath and a logger that writes to the console; the host registers loaded plug-ins in
 * Chainloader.PluginInfos. Config files are INI files read and written by the ini-parser package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    /// <summary>
    /// Reads its BepInPlugin attribute on construction, so the config file and the logger exist
    /// before the component's Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new Logging.ManualLogSource(metadata.Name);
        }

        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working directory unless the host points it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID, filled by the host as it loads them.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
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

        public void LogInfo(object data) => Console.WriteLine($"[Info : {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Values are written in the invariant culture, booleans as true or false.</summary>
        internal string GetSerializedValue() =>
            BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>A value that does not parse as the entry's type keeps the current value.</summary>
        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = Convert.ChangeType(text.Trim(), BoxedValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>Held within the entry's acceptable range, when it has one.</summary>
        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// An INI file of bound entries. Binding reads the entry's value from the file when the file
    /// holds its key, then writes the file back with every bound entry in it.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private IniData _data = new IniData();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                _data = new FileIniDataParser().ReadFile(configPath);
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a key again returns the entry already bound to it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound)
                return bound;

            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries.Add(entry);
            ReadInto(entry);
            Save();
            return entry;
        }

        /// <summary>Re-reads the file into every bound entry.</summary>
        public void Reload()
        {
            _data = new FileIniDataParser().ReadFile(ConfigFilePath);
            foreach (ConfigEntryBase entry in _entries)
                ReadInto(entry);
        }

        public void Save()
        {
            var data = new IniData();
            foreach (ConfigEntryBase entry in _entries)
            {
                data.Sections.AddSection(entry.Section);
                var key = new KeyData(entry.Key) { Value = entry.GetSerializedValue() };
                key.Comments.AddRange(entry.Description.Description.Split('\n').Select(line => " " + line));
                data[entry.Section].AddKey(key);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            new FileIniDataParser().WriteFile(ConfigFilePath, data);
        }

        private void ReadInto(ConfigEntryBase entry)
        {
            string stored = _data.Sections.GetSectionData(entry.Section)?.Keys.GetKeyData(entry.Key)?.Value;
            if (stored != null)
                entry.SetSerializedValue(stored);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        /// <summary>The loader's Harmony fork patches one annotated class by its type.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
