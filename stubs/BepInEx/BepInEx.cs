/*
 * A stand-in for the mod loader (assembly BepInEx), not the loader: the plug-in attribute, the
 * plug-in base class with its config file and log, config entries read from
 * BepInEx/config/<guid>.cfg under the working folder, and a log written to the console.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var plugin = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
            Logger = new ManualLogSource(plugin.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Reads [Section] headers and Key = Value lines; a missing file leaves every default.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                    values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// This stub only reads values. BepInEx's Bind also writes the entry, with its default and
        /// description, to the .cfg file, and this stub never creates or writes that file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out var text))
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// This is a plain property here. In BepInEx, setting Value also raises SettingChanged and
        /// saves the file.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogError(object data) { Console.WriteLine("[Error  :" + source + "] " + data); }
    }
}
