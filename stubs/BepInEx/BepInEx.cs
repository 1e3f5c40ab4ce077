// Stand-in for BepInEx (the plug-in loader): the plug-in attribute and base class, the folders,
// the chain loader that adds each plug-in to a game object, config files with their entries, and
// the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the start sets it.</summary>
        public static string GameRootPath = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public Configuration.ConfigFile Config { get; }
        public Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), Info);
            Logger = new Logging.ManualLogSource(Info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Every plug-in class of the assembly goes on one manager object: Awake now, Start on the first frame.</summary>
        public static GameObject Load(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            // Plug-in classes of this one assembly are added in the order GetTypes returns them.
            // BepInEx instead scans the plugins folder, sorts plug-ins by their dependencies and
            // keeps one plug-in per GUID. Here a repeated GUID replaces the dictionary entry, yet
            // both components are still added.
            foreach (Type t in assembly.GetTypes())
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(t);
            }
            return manager;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public Type SettingType { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Write(BoxedValue);
        public void SetSerializedValue(string text) { BoxedValue = Read(text, SettingType); }

        internal static string Write(object v) =>
            v is bool b ? (b ? "true" : "false") : v is float f ? f.ToString("R", CultureInfo.InvariantCulture) : v.ToString();

        /// <summary>
        /// Only bool, float and enum settings are converted, while BepInEx converts int, double and
        /// other types as well. Any other type comes back as the trimmed string. So Bind of an int
        /// always falls back to its default, and SetSerializedValue on one throws at the cast.
        /// </summary>
        internal static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return text;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description, T value)
        {
            _file = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
            SettingType = typeof(T);
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A .cfg file: "[Section]" lines, "## description" comments and "Key = value" lines. Bind
    /// reads the value from the file; a key the file lacks is written with its default.
    /// </summary>
    public sealed class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin _owner;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public IEnumerable<ConfigEntryBase> Entries => _entries;

        /// <summary>
        /// Binding the same section and key twice adds a second entry and a second line on save,
        /// unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            T value = defaultValue;
            bool missing = !_read.TryGetValue(def.ToString(), out string text);
            if (!missing)
            {
                try { value = (T)ConfigEntryBase.Read(text, typeof(T)); }
                catch (Exception) { missing = true; }
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, description, value);
            _entries.Add(entry);
            if (missing) Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, with sections in the order they were first bound.
        /// BepInEx sorts sections by name and also keeps keys from the file that nothing has bound
        /// yet. This stub drops such keys from the file, though a later Bind still finds them in
        /// _read.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            sb.AppendLine("## Plugin GUID: " + _owner.GUID);
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.AppendLine().AppendLine("[" + group.Key + "]");
                foreach (var e in group)
                {
                    sb.AppendLine().AppendLine("## " + e.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    sb.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue());
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line written this session, as the console shows it.</summary>
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException) { }
        }
    }
}
