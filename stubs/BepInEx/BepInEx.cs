// Stand-in for BepInEx (the plug-in loader): plug-in attributes, BaseUnityPlugin, a config file
// that reads and writes BepInEx/config/<id>.cfg, a log source that prints, a chainloader that
// adds plug-ins to a game object, and the one HarmonyX member Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch this instance's id made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The flags argument is dropped here; BepInEx keeps it in the attribute's Flags property.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; config files go to its config folder.</summary>
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>Loads plug-in types in the order given: each is added to the manager object, so its Awake runs.</summary>
        public static void Load(params Type[] plugins)
        {
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                Engine.Start(manager);
            }
            foreach (Type type in plugins)
            {
                // Dependency and incompatibility attributes are not checked here; BepInEx's
                // chainloader skips a plug-in whose hard dependency is missing or that is marked
                // incompatible.
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfo info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }

        /// <summary>Destroys every loaded plug-in (OnDestroy runs) and forgets them.</summary>
        public static void Unload()
        {
            if (manager) UnityEngine.Object.Destroy(manager);
            manager = null;
            PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        /// <summary>
        /// Messages only go to standard output here; BepInEx hands them to its registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        /// <summary>
        /// An empty list is accepted here and fails only when Clamp reads values[0]; BepInEx throws
        /// an ArgumentException in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        /// <summary>A value not in the list is replaced by the first accepted one.</summary>
        public override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", values.Select(value => ConfigFile.Format(value)));
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(min) + " to " + ConfigFile.Format(max);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Outside this stub Value is read-only, so setting it neither clamps, raises
        /// SettingChanged nor saves, all of which BepInEx's public setter does.
        /// </summary>
        public T Value { get; internal set; }
        internal string Section, Key, DefaultText;
        internal ConfigDescription Description;
        internal Type Type => typeof(T);
    }

    /// <summary>
    /// Reads the file once when made; every Bind takes the file's value (clamped to the accepted
    /// values) or the default, and writes the whole file again.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<(string Section, string Key, string Description, string Type, string Default, string Value)> entries =
            new List<(string, string, string, string, string, string)>();

        /// <summary>
        /// saveOnInit is ignored: nothing is written until the first Bind, whereas BepInEx saves at
        /// once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            path = configPath;
            owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
            {
                try { value = Parse<T>(text); }
                catch (FormatException) { }
                catch (ArgumentException) { }
                catch (OverflowException) { }
            }
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = value };
            // Binding a section and key a second time makes a fresh entry from the file's text;
            // BepInEx returns the entry already bound.
            entries.RemoveAll(item => item.Section == section && item.Key == key);
            entries.Add((section, key, Comment(configDescription, typeof(T)), TypeName(typeof(T)), Format(defaultValue), Format(value)));
            Save();
            return entry;
        }

        static T Parse<T>(string text)
        {
            Type type = typeof(T);
            if (type.IsEnum) return (T)Enum.Parse(type, text, true);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value) => value is bool flag ? (flag ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        static string TypeName(Type type) => type == typeof(bool) ? "Boolean" : type == typeof(float) ? "Single"
            : type == typeof(int) ? "Int32" : type.Name;

        static string Comment(ConfigDescription description, Type type)
        {
            string text = "## " + description.Description.Replace("\n", "\n## ");
            if (description.AcceptableValues != null) text += "\n" + description.AcceptableValues.ToDescriptionString();
            else if (type.IsEnum) text += "\n# Acceptable values: " + string.Join(", ", Enum.GetNames(type));
            return text;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using StreamWriter writer = new StreamWriter(path);
            if (owner != null)
            {
                writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                writer.WriteLine("## Plugin GUID: " + owner.GUID);
                writer.WriteLine();
            }
            // Keys read but never bound are dropped from the file here; BepInEx keeps and writes
            // back such orphaned entries.
            foreach (var group in entries.GroupBy(item => item.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + group.Key + "]");
                writer.WriteLine();
                foreach (var item in group)
                {
                    writer.WriteLine(item.Description);
                    writer.WriteLine("# Setting type: " + item.Type);
                    writer.WriteLine("# Default value: " + item.Default);
                    writer.WriteLine(item.Key + " = " + item.Value);
                    writer.WriteLine();
                }
            }
        }
    }
}
