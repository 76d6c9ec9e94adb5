// Stand-in for BepInEx, the plug-in loader, which no registry serves: BepInPlugin, and BaseUnityPlugin
// with its Logger (to the console) and its Config (BepInEx/config/GUID.cfg under the working
// directory, read when the plug-in is made and written at each Bind).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Messages go straight to the console here, while BepInEx hands them to its log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it; BepInEx also raises SettingChanged and can save the
        /// file when a value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, Func<object> value)> _bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0)
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // The value in the file wins over the default; the file is then written with every entry bound so far.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Binding a key that is already bound adds a second entry here, and the file then
            // lists that key twice, whereas BepInEx returns the entry it already has.
            _bound.Add((section, key, description, () => entry.Value));

            StringBuilder sb = new StringBuilder();
            string last = null;
            foreach (var e in _bound)
            {
                if (e.section != last) sb.Append("[").Append(e.section).Append("]\n\n");
                last = e.section;
                sb.AppendFormat(CultureInfo.InvariantCulture, "## {0}\n{1} = {2}\n\n", e.description, e.key, e.value());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
            return entry;
        }
    }
}
