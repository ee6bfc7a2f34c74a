// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin with its settings file and log, the
// settings (ConfigFile, ConfigEntry) and ManualLogSource. Only the members that are called.
using System;
using System.Collections.Generic;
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
        public string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
    }

    // The loader adds a plug-in as a component, so Awake starts it.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T value;

        // Setting the value saves the file.
        public T Value
        {
            get => value;
            set { this.value = value; File.Save(); }
        }

        internal override string Text
        {
            get => value.ToString();
            set => this.value = (T)Convert.ChangeType(value, typeof(T));
        }
    }

    // The settings file: "[Section]" headers, then "## description" and "Key = value" lines.
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path) => this.path = path;

        // Binding writes the entry to the file; a value already written there is taken. Binding
        // the same section and key again gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound)
                return bound;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description };
            entry.Text = defaultValue.ToString();
            var written = Read().FirstOrDefault(r => r.Section == section && r.Key == key);
            if (written.Value != null)
                entry.Text = written.Value;
            entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file again into the bound entries.
        public void Reload()
        {
            foreach (var (section, key, value) in Read())
                foreach (var e in entries.Where(e => e.Section == section && e.Key == key))
                    e.Text = value;
        }

        private IEnumerable<(string Section, string Key, string Value)> Read()
        {
            if (!System.IO.File.Exists(path))
                yield break;
            string section = null;
            foreach (var line in System.IO.File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0)
                    yield return (section, line[..eq].Trim(), line[(eq + 1)..].Trim());
            }
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g =>
                g.SelectMany(e => new[] { "", "## " + e.Description, e.Key + " = " + e.Text })
                    .Prepend("[" + g.Key + "]").Append("")));
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to the console, as BepInEx's console log does.
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) => this.source = source;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}
