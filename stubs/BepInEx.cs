// Stand-in for BepInEx: plug-in base class and attributes, and settings bound into a plain text .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID;
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        /// <summary>Folder of the settings files; the loader sets it.</summary>
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's settings, in ConfigPath under its GUID.</summary>
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); }

        /// <summary>Sets the value from its text, as the settings file holds it.</summary>
        public void SetSerializedValue(string text)
        {
            Type t = DefaultValue.GetType();
            BoxedValue = t.IsEnum ? Enum.Parse(t, text.Trim(), true) : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        /// <summary>Setting a new value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return _value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by "section\nkey", used when that setting is bound.</summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    _saved[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key]
        {
            // A setting that was never bound gives null here, where BepInEx throws
            // KeyNotFoundException.
            get { return _entries.FirstOrDefault(e => e.Section == section && e.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, where BepInEx
            // returns the one already bound. The indexer finds the first.
            var e = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, DefaultValue = defaultValue, Description = description };
            _entries.Add(e);
            if (_saved.TryGetValue(section + "\n" + key, out string text)) {
                try { e.SetSerializedValue(text); }
                catch (Exception) { /* a value that does not parse keeps the default */ }
            }
            Save();
            return e;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section)) {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group) {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    lines.Add(e.Key + " = " + e.GetSerializedValue());
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            // Only bound entries are written, so lines in the file that no Bind has read are lost.
            // BepInEx keeps such orphaned entries and writes them back.
            File.WriteAllLines(_path, lines);
        }
    }
}
