// Stand-in for the BepInEx plug-in loader's assembly: the plug-in attribute and base class, the
// log source and the .cfg settings file, with only the members MoreUIPanel calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here; BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        /// <summary>Path of the plug-in's assembly.</summary>
        public string Location { get; set; }
    }

    /// <summary>Made from the class's BepInPlugin attribute: logger by name, Config at GUID.cfg next to the DLL.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            // The file goes next to the plug-in assembly, whereas BepInEx keeps GUID.cfg in its
            // own config folder.
            Config = new ConfigFile(Path.Combine(Path.GetDirectoryName(Info.Location) ?? ".", meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of "[section]" headers and "key = value" lines. Bind reads a value from it, keeps
    /// the value inside its range and writes back the entries the file lacks.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _values = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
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
                if (eq > 0) Values(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            _descriptions[section + "\n" + key] = configDescription?.Description;
            if (Values(section).TryGetValue(key, out string text))
            {
                // Convert.ChangeType cannot produce enums, so an enum setting read from the file
                // falls back to its default here; BepInEx parses enums and its other supported
                // types with its own converters.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            else
            {
                Values(section)[key] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                Save();
            }
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T>(value);
        }

        private Dictionary<string, string> Values(string section)
        {
            if (!_values.TryGetValue(section, out var keys)) _values[section] = keys = new Dictionary<string, string>();
            return keys;
        }

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _values)
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (var entry in section.Value)
                {
                    if (_descriptions.TryGetValue(section.Key + "\n" + entry.Key, out string d) && !string.IsNullOrEmpty(d))
                        sb.AppendLine("## " + d);
                    sb.AppendLine(entry.Key + " = " + entry.Value);
                }
                sb.AppendLine();
            }
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only here; in BepInEx Value can be set, which stores the new value and raises a
        /// change event.
        /// </summary>
        public T Value { get; }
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
}
