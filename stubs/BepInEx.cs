// Stand-in for BepInEx 5 (plug-in attributes, BaseUnityPlugin, logging, config, chainloader):
// only the members the plug-in uses, written from its calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub roots BepInEx under the working directory; BepInEx itself sets the root from
        /// where it is installed.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in class of an assembly, in the order they are declared.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            // BepInEx finds plug-ins in its plugins folder and orders them by their dependencies;
            // this stub takes one assembly's classes in declaration order, with no dependency
            // check.
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
            {
                LoadPlugin(type);
            }
        }

        /// <summary>
        /// Refuses a plug-in that names an already loaded GUID as incompatible; otherwise adds it as a
        /// component of the persistent manager object, which runs its Awake. Returns null when refused.
        /// </summary>
        public static PluginInfo LoadPlugin(Type type)
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            List<string> incompatible = type.GetCustomAttributes<BepInIncompatibility>()
                .Select(a => a.IncompatibilityGUID).Where(PluginInfos.ContainsKey).ToList();
            if (incompatible.Count > 0)
            {
                Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it is incompatible with: " +
                             string.Join(", ", incompatible));
                return null;
            }

            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }

            PluginInfo info = new PluginInfo { Metadata = metadata };
            // BepInEx keeps one plug-in per GUID; this stub loads a duplicate and overwrites the
            // entry.
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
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
        /// <summary>
        /// BepInEx throws when the minimum is not below the maximum; this stub accepts any pair.
        /// </summary>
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

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", MinValue, MaxValue);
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
        internal ConfigFile File;

        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultBoxed { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            Description = description;
            DefaultValue = defaultValue;
            value = (T)Clamp(defaultValue);
        }

        public T DefaultValue { get; }
        public override object DefaultBoxed => DefaultValue;

        public T Value
        {
            get => value;
            set
            {
                // BepInEx skips an unchanged value and raises SettingChanged; this stub has no
                // such event and saves on every set.
                this.value = (T)Clamp(value);
                File?.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private object Clamp(object candidate) =>
            Description.AcceptableValues == null ? candidate : Description.AcceptableValues.Clamp(candidate);
    }

    /// <summary>
    /// Reads BepInEx/config/&lt;GUID&gt;.cfg when created, takes a bound setting's value from it
    /// (clamped to its range), and writes every bound setting back with its section and description.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored, so with no file nothing is written until the first Bind;
            // BepInEx saves at once when it is true.
            if (!System.IO.File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx returns the existing entry for a section and key already bound; this stub
            // makes a new one each time, and both are saved.
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription ?? new ConfigDescription(string.Empty), defaultValue)
            {
                Section = section,
                Key = key
            };
            if (fileValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default, as BepInEx does.
                }
            }

            entry.File = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public void Save()
        {
            StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
            // Only bound entries are written, so file values for keys not yet bound are dropped;
            // BepInEx writes such orphaned values back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description.Description}");
                    writer.WriteLine($"# Setting type: {entry.DefaultBoxed.GetType().Name}");
                    writer.WriteLine($"# Default value: {Format(entry.DefaultBoxed)}");
                    if (entry.Description.AcceptableValues != null)
                    {
                        writer.WriteLine($"# {entry.Description.AcceptableValues}");
                    }

                    writer.WriteLine($"{entry.Key} = {Format(entry.BoxedValue)}");
                }

                writer.WriteLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        private static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
