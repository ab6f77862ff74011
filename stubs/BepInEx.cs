// Stand-in for BepInEx, the plug-in loader: plug-in attributes, BaseUnityPlugin with its logger and
// settings, keyboard shortcuts, and the chainloader's list of installed plug-ins. Settings live in
// memory; the logger writes each line to the console with its level.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here; the real attribute keeps both as properties next to
        /// Name.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Nothing is kept here, whereas the real attribute exposes the dependency GUID and its
        /// flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>
    /// Empty here; the real PluginInfo carries the plug-in's metadata, instance and location.
    /// </summary>
    public sealed class PluginInfo
    {
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The installed plug-ins by GUID; the host's part fills it.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public int Count => _entries.Count;

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Binding a setting again gives the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            _entries[(section, key)] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(object defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
        }

        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(defaultValue, description)
        {
            Value = defaultValue;
        }

        // A set value is kept within the setting's acceptable values.
        public T Value
        {
            get { return _value; }
            set { _value = Description?.AcceptableValues is null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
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

    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
    }
}
