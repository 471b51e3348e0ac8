// Stand-in for the mod loader BepInEx 5 (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration,
// BepInEx.Logging), which can't run here: the plugin attribute and base class, the list of loaded
// plugins, .cfg files with Bind, and log sources that print and hand every message to the
// listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored in this stub, while BepInEx parses it into the
        /// attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>What the loader knows of a loaded plugin; the stand-in needs no more than its key.</summary>
    public class PluginInfo { }

    public static class Paths
    {
        /// <summary>
        /// This stub roots the path at the working directory, while in BepInEx the loader sets it
        /// from the game's folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by guid.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, DefaultText;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file) => this.file = file;

        /// <summary>Kept inside the acceptable values; a change is saved at once.</summary>
        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, this stub raises no SettingChanged event when a value changes.
                this.value = Clamp(value);
                file.Save();
            }
        }

        internal override string Text => ConfigFile.Write(value);

        private T Clamp(T raw) => Description?.AcceptableValues == null ? raw : (T)Description.AcceptableValues.Clamp(raw);
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the values a user wrote: "[Section]" lines, then "Key = Value" lines.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Contains("="))
                    written[(section, text.Substring(0, text.IndexOf('=')).Trim())] = text.Substring(text.IndexOf('=') + 1).Trim();
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value from the file where it can be read, else the default; then saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            T value = defaultValue;
            if (written.TryGetValue((section, key), out string text))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException) { }
            }
            var entry = new ConfigEntry<T>(this)
            {
                Section = section, Key = key, Description = configDescription, DefaultText = Write(defaultValue),
            };
            entries.Add(entry);
            entry.Value = value;
            return entry;
        }

        internal static string Write(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// This stub writes each entry with only its description, default and value, while BepInEx
        /// also writes a file header and each setting's type.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Add("");
                    text.Add("## " + entry.Description?.Description);
                    text.Add("# Default value: " + entry.DefaultText);
                    text.Add(entry.Key + " = " + entry.Text);
                }
                text.Add("");
            }
            File.WriteAllLines(path, text);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three of BepInEx's log levels exist in this stub, and they keep the same numbers.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level}: {Source.SourceName}] {Data}";
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var message = new LogEventArgs(data, level, this);
            Console.WriteLine(message);
            foreach (ILogListener listener in Logger.Listeners.ToList()) listener.LogEvent(this, message);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
