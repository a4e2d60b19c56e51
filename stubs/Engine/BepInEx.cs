// Stand-in for BepInEx 5: BaseUnityPlugin, plugin attributes, Paths, the chainloader's plugin list,
// configuration files and logging. Plain stand-in of the host, not the host: the host program
// (example, tests) fills Paths and Chainloader.PluginInfos the way BepInEx would. Config files are
// read and written for real in the BepInEx .cfg layout; log lines go to Logger listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin has no BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum and also has an All member that combines every level;
    /// this stub has neither the Flags attribute nor All.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>
    /// Listeners is an event of plain delegates in this stub, whereas in BepInEx it is a collection
    /// of ILogListener objects that listeners are added to.
    /// </summary>
    public static class Logger
    {
        /// <summary>Every line logged by any source; the host prints or collects them.</summary>
        public static event Action<ManualLogSource, LogLevel, object> Listeners;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            // With no listener the stub prints the line to the console itself; BepInEx writes
            // nothing when no listener is registered.
            if (Listeners != null) Listeners(source, level, data);
            else Console.WriteLine("[" + level + " : " + source.SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx's ConfigDefinition throws when the section or key is null, has whitespace at
        /// either end, or holds characters such as '=', '[', ']' or a newline; this stub accepts
        /// any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type type) { ValueType = type; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) : base(typeof(T))
        {
            if (max.CompareTo(min) < 0) throw new ArgumentException("min has to be lower than max");
            MinValue = min; MaxValue = max;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        internal string Serialize() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)?.Replace("True", "true").Replace("False", "false");
        internal void Deserialize(string text)
        {
            // A value that fails to parse is dropped silently here, where BepInEx logs a warning;
            // parsing also goes through Convert.ChangeType and Enum.Parse rather than BepInEx's
            // registered type converters.
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = Accept(defaultValue); }
        T Accept(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        public T Value
        {
            get => value;
            set
            {
                var accepted = Accept(value);
                if (Equals(this.value, accepted)) return;
                this.value = accepted;
                // Only the entry's own event fires here; BepInEx also raises a SettingChanged
                // event on the ConfigFile, which this stub lacks.
                ConfigFile.OnChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }
        public event EventHandler<EventArgs> ConfigReloaded;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            SaveOnConfigSet = true;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out var text)) { entry.Deserialize(text); orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.Deserialize(value);
                else orphans[definition] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The written file has no header naming the owning plug-in, which BepInEx writes when the
        /// ConfigFile is created with plug-in metadata.
        /// </summary>
        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            foreach (var group in entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Text: (string)null, Entry: e))
                         .Concat(orphans.Select(o => (o.Key.Section, o.Key.Key, Text: o.Value, Entry: (ConfigEntryBase)null)))
                         .GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var item in group)
                {
                    if (item.Entry != null)
                    {
                        if (item.Entry.Description.Description.Length > 0) text.Append("## ").AppendLine(item.Entry.Description.Description);
                        text.Append("# Setting type: ").AppendLine(item.Entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(Convert.ToString(item.Entry.DefaultValue, CultureInfo.InvariantCulture));
                        if (item.Entry.Description.AcceptableValues != null) text.AppendLine(item.Entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.Append(item.Key).Append(" = ").AppendLine(item.Entry?.Serialize() ?? item.Text).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnChanged(ConfigEntryBase entry) { if (SaveOnConfigSet) Save(); }
    }
}
