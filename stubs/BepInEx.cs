// Stand-in for BepInEx, not BepInEx itself: the plug-in attributes, BaseUnityPlugin with its config
// file and logger, and a chainloader that loads the plug-ins of an assembly.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        /// <summary>
        /// Version is dropped in this stub; BepInEx keeps it as a parsed version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        /// <summary>
        /// The GUID is dropped, so plug-ins load in type order with no dependency check, while
        /// BepInEx's chainloader orders them by their dependencies.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    /// <summary>A plug-in reads its own [BepInPlugin]: its config is BepInEx/config/GUID.cfg under the current folder.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the assembly to one manager object, which wakes it.</summary>
        public static void Load(Assembly plugins)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (System.Type type in plugins.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
                manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        /// <summary>The value written under [section] as "key = value", else the default, which is then
        /// written with its description as a "##" line above it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int start = _lines.IndexOf("[" + section + "]");
            int end = start < 0 ? -1 : _lines.FindIndex(start + 1, l => l.StartsWith("["));
            if (end < 0) end = _lines.Count;
            for (int i = start + 1; start >= 0 && i < end; i++)
            {
                string[] pair = _lines[i].Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigEntry<T>((T)System.Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            if (start < 0)
            {
                _lines.Add("[" + section + "]");
                end = _lines.Count;
            }
            string text = defaultValue is bool b ? (b ? "true" : "false") : System.Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            _lines.InsertRange(end, new[] { "", "## " + description, key + " = " + text });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Setting Value only stores it in this stub; in BepInEx it raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data) { System.Console.WriteLine($"[{level,-7}:{_name,10}] {data}"); }
    }
}
