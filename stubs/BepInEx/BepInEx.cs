// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration): the plug-in base class with its settings
// and logger, settings bound in memory (a range clamps its values), and a logger that prints through the machine.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new();
        protected Logging.ManualLogSource Logger { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public void LogInfo(object data) => Machine.Print($"{data}");
        public void LogError(object data) => Machine.Print($"error: {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        internal readonly Dictionary<(string, string), ConfigEntryBase> entries = [];
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Always stores the default and replaces any entry already bound under the same
            // section and key. BepInEx instead reads a saved value from its config file and
            // returns the existing entry for a key bound twice.
            var entry = new ConfigEntry<T>(description) { Value = defaultValue };
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T>(ConfigDescription description) : ConfigEntryBase
    {
        private T value;
        public ConfigDescription Description { get; } = description;
        public T Value { get => value; set => this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        internal override object Clamp(object value) => ((T)value).CompareTo(minValue) < 0 ? minValue : ((T)value).CompareTo(maxValue) > 0 ? maxValue : value;
    }
}
