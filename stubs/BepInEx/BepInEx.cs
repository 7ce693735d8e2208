// Stand-in for BepInEx 5: the plug-in attribute and base class, Paths, the logger (prints as
// BepInEx's console does), ConfigFile (reads and writes the .cfg, keeps unbound entries as orphans,
// clamps AcceptableValueRange, picks up edits made to the file while running) and the chain loader
// that finds the [BepInPlugin] class and adds it to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        /// <summary>Stand-in: the host tells where the game folder is.</summary>
        public static void SetGameRoot(string dir) => GameRootPath = Path.GetFullPath(dir);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in class found in the assemblies of <paramref name="pluginDir"/>.</summary>
        public static void Start(string pluginDir)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Unlike BepInEx 5, which scans Paths.PluginPath including subfolders and orders
            // plug-ins by their declared dependencies, this stub reads only the top-level DLLs of
            // the folder it is given, in ordinal name order. It checks no dependencies or
            // incompatibilities, and an assembly that fails to load is skipped without a message.
            foreach (var dll in Directory.GetFiles(pluginDir, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch { continue; }
                foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    ManagerObject.AddComponent(t);
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        static readonly object Gate = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            lock (Gate) Console.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx's ConfigDefinition rejects sections and keys that contain characters such as
        /// '=', '[', ']' or newlines; this stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when MinValue is greater than MaxValue; this stub does not check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description; }

        internal static string ToText(object v) => Convert.ToString(v, CultureInfo.InvariantCulture) is string s && v is bool ? s.ToLowerInvariant() : Convert.ToString(v, CultureInfo.InvariantCulture);
        /// <summary>
        /// BepInEx converts through its TOML type converters, which parse enums and unescape
        /// strings. Here strings are taken raw, and Convert.ChangeType cannot produce an enum, so
        /// an enum setting read from the file is ignored with the warning.
        /// </summary>
        internal object FromText(string text) => SettingType == typeof(string) ? text : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        public string GetSerializedValue() => ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = FromText(text); }
            catch (Exception e) { Console.WriteLine("[Warning:   BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text); }
        }
        internal object Clamp(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description) { _value = (T)Clamp(defaultValue); }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin _owner;
        DateTime _written;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file whose settings nothing has bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
            // The stand-in's frame loop looks for edits made to the file by hand, as a mod manager's
            // config editor makes them.
            Engine.BeforeFrame += CheckForEdits;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
            _written = File.GetLastWriteTimeUtc(ConfigFilePath);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (_owner != null) sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n')
                                  .Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var all = _entries.Keys.Select(d => (d, e: _entries[d], v: _entries[d].GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (d: o.Key, e: (ConfigEntryBase)null, v: o.Value)));
            foreach (var group in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (d, e, v) in group.OrderBy(x => x.d.Key, StringComparer.Ordinal))
                {
                    if (e != null)
                    {
                        if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                        if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(d.Key).Append(" = ").Append(v).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
            _written = File.GetLastWriteTimeUtc(ConfigFilePath);
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        float _nextCheck;
        /// <summary>
        /// BepInEx 5's ConfigFile does not watch its file; this stub polls the write time every 0.5
        /// s and reloads without saving back.
        /// </summary>
        void CheckForEdits()
        {
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.5f;
            try
            {
                if (File.Exists(ConfigFilePath) && File.GetLastWriteTimeUtc(ConfigFilePath) != _written)
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { Reload(); } finally { SaveOnConfigSet = save; }
                }
            }
            catch (IOException) { }
        }
    }
}
