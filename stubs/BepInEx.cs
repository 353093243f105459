// Stand-in for the BepInEx mod loader, which can't run here: the plug-in attributes, BaseUnityPlugin
// with its Logger (lines to the console) and its Config (BepInEx/config/<GUID>.cfg under the working
// folder, read when it is there; nothing is written back), and the settings it binds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here, where the library's attribute parses it and keeps
        /// it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// ProcessName is dropped, unlike the library's attribute, which keeps it so the loader can
        /// match it against the running process.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

        /// <summary>Reads the [Section] headers and Key = Value lines of the file, if there is one.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The file's value where it has one, else the default, either kept within range.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (_values.TryGetValue((section, key), out string text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(ConfigDescription description) => Description = description;

        public ConfigDescription Description { get; }

        public event EventHandler SettingChanged;

        /// <summary>Kept within the acceptable values; a new value raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null)
                {
                    value = (T)Description.AcceptableValues.Clamp(value);
                }
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                // Only this entry's own event fires, where the library's entry also raises its
                // ConfigFile's SettingChanged and saves the file when SaveOnConfigSet is on.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// The bounds go unchecked here, where the library's constructor throws an
        /// ArgumentException when minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value) =>
            _maxValue.CompareTo(value) < 0 ? _maxValue : _minValue.CompareTo(value) > 0 ? _minValue : value;
    }
}
