// Stand-in for the BepInEx 5 mod loader: only the members the plug-in calls. The host itself is not
// rebuilt; a plug-in is created with new and its Awake/OnDestroy are called by whoever hosts it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>
    /// As in BepInEx, the constructor reads the plug-in's metadata and opens its log source and its
    /// config file, &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads [Section] and Key = Value lines; a key bound but missing from the file is written back
    /// with its default and description.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<(string Section, string Key)> _order = new();
        private readonly Dictionary<(string, string), string> _values = new();
        private readonly Dictionary<(string, string), string> _descriptions = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line[..eq].Trim());
                if (!_values.ContainsKey(id)) _order.Add(id);
                _values[id] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            _descriptions[id] = description;
            if (!_values.TryGetValue(id, out string? text))
            {
                text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture) ?? "";
                _order.Add(id);
                _values[id] = text;
                Save();
            }
            // A value that does not convert falls back to the default, as in BepInEx.
            try { return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return new ConfigEntry<T>(defaultValue);
            }
        }

        private void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var (section, _) in _order) if (!sections.Contains(section)) sections.Add(section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var id in _order)
                {
                    if (id.Section != section) continue;
                    if (_descriptions.TryGetValue(id, out string? d)) sb.Append("## ").Append(d).Append('\n');
                    sb.Append(id.Key).Append(" = ").Append(_values[id]).Append("\n\n");
                }
            }
            string? dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line with its level and source to standard output.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
