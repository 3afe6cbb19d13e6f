/*
 * Stand-in for BepInEx 5: plugin attributes, a plugin base class that binds its config file and
 * log source, a config file of sections and "key = value" lines kept on disk, a console logger,
 * and the loader's table of loaded plugins.
 */
using System;
using System.Collections.Generic;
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
    public class BepInProcess : Attribute
    {
        public string ProcessName;
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    /// <summary>Folders the loader works in; the host sets ConfigPath before it creates a plugin.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInEx.Logging.ManualLogSource Logger { get; }
        public BepInEx.Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new BepInEx.Logging.ManualLogSource(meta.Name);
            Config = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to the console, unlike BepInEx, whose log sources hand each message to
        /// the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + " :" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;
        public string Section, Key, Description;
        public T DefaultValue;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, T defaultValue, string description)
        {
            _file = file; Section = section; Key = key; _value = value; DefaultValue = defaultValue; Description = description;
        }

        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        internal string Text => Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Reads the file once; each Bind takes the saved value when there is one and writes the file back.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> _entries =
            new List<(string, string, string, Func<string>)>();

        public string ConfigFilePath => _path;

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_saved.TryGetValue(section + "." + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, defaultValue, description);
            // A second Bind of the same section and key makes a new entry that replaces the old
            // one here, unlike BepInEx, which returns the entry already bound.
            _entries.RemoveAll(e => e.Section == section && e.Key == key);
            _entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, so keys read from the file but not yet bound drop out of it
        /// at once (they stay in _saved for a later Bind). BepInEx instead writes such orphaned
        /// keys back.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var w = new System.Text.StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                    w.AppendLine("## " + e.Description).AppendLine(e.Key + " = " + e.Text()).AppendLine();
            }
            File.WriteAllText(_path, w.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony build can remove one instance's own patches; Lib.Harmony does it by id.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
