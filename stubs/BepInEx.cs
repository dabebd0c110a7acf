/*
 * A plain stand-in for the BepInEx plug-in loader: the plug-in attributes, BaseUnityPlugin with
 * its Logger and Config, and the config file's Bind. Only the members that the plug-in, the example
 * and the tests call; the config file is read, never written.
 */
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// This stub ignores both arguments, while BepInEx's loader reads them to load the named
        /// plug-in first and to skip this one when that plug-in is missing or too old.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "[Section]" headers and "Key = Value" lines, skipping "#" comments. Binding a section
    /// and key again returns the same entry, so a value set on it reaches every holder.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    _fileValues[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new()
            {
                Value = _fileValues.TryGetValue((section, key), out string text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue
            };
            _entries[(section, key)] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Here the value is stored exactly as set, while BepInEx's entry clamps it into the
        /// acceptable range of its ConfigDescription, which this stub drops.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
        }
    }

    public abstract class AcceptableValueBase
    {
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
        }
    }
}
