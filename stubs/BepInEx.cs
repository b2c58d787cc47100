// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): loads a plug-in as the loader does, gives it a log and a config file of
// entries that hold their default until set, each kept within the range it was bound with.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // The config here lives only in memory and is never read from or written to disk,
            // unlike BepInEx, whose ConfigFile loads and saves a .cfg file in its config folder.
            Config = new ConfigFile();
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// As the loader does: a GameObject, then the plug-in added to it, recorded under its GUID.
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo();
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// Every line written by any source, as the console shows it.
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Lines.Add(line);
            System.Console.WriteLine(line);
        }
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
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub takes any bounds unchecked, unlike BepInEx, which throws an ArgumentException
        /// when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;
        public ConfigEntry(T defaultValue, AcceptableValueBase acceptable)
        {
            _acceptable = acceptable;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        /// Kept within the range it was bound with, as the loader keeps it.
        public T Value { get => _value; set => _value = _acceptable == null ? value : (T)_acceptable.Clamp(value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        /// All entries, by section and key.
        public IEnumerable<ConfigEntryBase> Values => _entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase e)) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(defaultValue, description.AcceptableValues);
            _entries[(section, key)] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue((section, key), out ConfigEntryBase e);
            entry = e as ConfigEntry<T>;
            return entry != null;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();
    }
}
