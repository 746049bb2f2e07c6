// Stand-in for BepInEx, the plug-in host: the plug-in base class and attributes, the chainloader (dependency
// order, hard dependencies, incompatibilities), the .cfg settings file, the log (written to standard output as
// "[Level:Source] message") and UnityInput over the stand-in's input device. It also gives Lib.Harmony the
// UnpatchSelf() that HarmonyX (the Harmony BepInEx ships) has. It is not BepInEx.
namespace BepInEx
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is kept as a plain string in this stub, whereas BepInEx parses it into a
        /// System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public interface IInputSystem
    {
        bool GetKey(string name);
        bool GetKeyDown(string name);
    }

    public static class UnityInput
    {
        private sealed class Device : IInputSystem
        {
            private static readonly Dictionary<string, string> Joystick = new Dictionary<string, string>
            {
                { "joystick button 4", "LB" }, { "joystick button 5", "RB" }, { "joystick button 6", "View" },
                { "joystick button 7", "Start" }, { "joystick button 8", "LS" }, { "joystick button 9", "RS" },
            };
            private static string Physical(string name) { return Joystick.TryGetValue(name, out string input) ? input : name; }
            public bool GetKey(string name) { return Engine.Held(Physical(name)); }
            public bool GetKeyDown(string name) { return Engine.Down(Physical(name)); }
        }

        public static IInputSystem Current { get; } = new Device();
    }
}

namespace BepInEx.Bootstrap
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using BepInEx.Logging;
    using UnityEngine;

    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, BaseUnityPlugin> Plugins { get; } = new Dictionary<string, BaseUnityPlugin>();

        // Loads the plug-ins in dependency order, each on its own GameObject; settings files go to configPath.
        public static void Load(string configPath, params Type[] pluginTypes)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            foreach (string unloaded in Plugins.Where(pair => !pair.Value).Select(pair => pair.Key).ToList()) Plugins.Remove(unloaded);
            var pending = pluginTypes.ToList();
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(type => !Dependencies(type).Any(guid => pending.Any(other => Info(other).GUID == guid)))
                    ?? pending[0];
                pending.Remove(next);
                BepInPlugin info = Info(next);
                var missing = next.GetCustomAttributes<BepInDependency>()
                    .Where(dependency => dependency.Flags == BepInDependency.DependencyFlags.HardDependency &&
                        !Plugins.ContainsKey(dependency.DependencyGUID)).Select(dependency => dependency.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + info.Name + " " + info.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                var incompatible = next.GetCustomAttributes<BepInIncompatibility>()
                    .Select(item => item.IncompatibilityGUID).Where(Plugins.ContainsKey).ToList();
                if (incompatible.Count > 0)
                {
                    Log.LogError("Could not load [" + info.Name + " " + info.Version + "] because it is incompatible with: " + string.Join(", ", incompatible));
                    continue;
                }
                Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                Plugins[info.GUID] = (BaseUnityPlugin)new GameObject(info.Name).AddComponent(next);
            }
        }

        private static BepInPlugin Info(Type type) { return type.GetCustomAttribute<BepInPlugin>(); }
        private static IEnumerable<string> Dependencies(Type type)
        {
            return type.GetCustomAttributes<BepInDependency>().Select(dependency => dependency.DependencyGUID);
        }
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            T item = (T)value;
            return item.CompareTo(MinValue) < 0 ? MinValue : item.CompareTo(MaxValue) > 0 ? MaxValue : item;
        }
        public override string Describe() { return "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them on the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object Default;
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file) { this.file = file; }
        public T Value
        {
            get { return value; }
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file.Save();
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    // A settings file of "[Section]" and "Key = Value" lines; it is written whenever an entry is bound or set.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();

        /// <summary>
        /// saveOnInit is ignored in this stub; in BepInEx, true writes the file right away.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry in this stub, whereas
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Default = defaultValue, Description = description };
            entries.Add(entry);
            T value = defaultValue;
            if (read.TryGetValue(section + "\n" + key, out string text))
                try { value = (T)Parse(text, typeof(T)); } catch (FormatException) { }
            entry.Value = value;
            return entry;
        }

        internal static string Write(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            return type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(entry => entry.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Setting type: " + entry.Default.GetType().Name);
                    lines.Add("# Default value: " + Write(entry.Default));
                    if (entry.Description.AcceptableValues != null)
                        lines.Add("# Acceptable value range: " + entry.Description.AcceptableValues.Describe());
                    lines.Add(entry.Key + " = " + Write(entry.BoxedValue));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// This stub prints every message straight to standard output. BepInEx instead hands
        /// messages to its registered log listeners, which decide where they appear.
        /// </summary>
        public void Log(LogLevel level, object data) { System.Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }
}

namespace HarmonyLib
{
    // HarmonyX's UnpatchSelf, which Lib.Harmony lacks.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
