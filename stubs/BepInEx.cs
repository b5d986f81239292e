// Stand-in for BepInEx 5, the mod loader that hosts the plug-in: its attribute, the plug-in base class with
// its config file and logger, and nothing more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, whereas BepInEx keeps it as the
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

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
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
        private readonly T min, max;

        /// <summary>
        /// This stub does not check that minValue is below maxValue, whereas BepInEx's
        /// AcceptableValueRange throws an ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section = "", Key = "";
        public ConfigDescription Description = null!;
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDescription description, T value)
        {
            this.file = file;
            Description = description;
            this.value = Keep(value);
        }

        public override object BoxedValue => value!;

        public T Value
        {
            get => value;
            // Setting a value here only raises the file's SettingChanged. BepInEx also raises the
            // entry's own SettingChanged and saves the file while SaveOnConfigSet is on, as it is
            // by default.
            set
            {
                T kept = Keep(value);
                if (Equals(kept, this.value)) return;
                this.value = kept;
                file.SettingChanged?.Invoke(file, EventArgs.Empty);
            }
        }

        private T Keep(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
    }

    /// <summary>Settings kept in a file of [Section] headers and "Key = Value" lines, each under its description.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> fromFile = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();

        public EventHandler? SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                string[] pair = line.Split('=', 2);
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && pair.Length == 2) fromFile[(section, pair[0].Trim())] = pair[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase? bound)) return (ConfigEntry<T>)bound;

            T initial = defaultValue;
            // A value in the file that cannot be read keeps the default, which is written back in its place.
            if (fromFile.TryGetValue((section, key), out string? text))
                try
                {
                    initial = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { }
            var entry = new ConfigEntry<T>(this, configDescription ?? new ConfigDescription(""), initial) { Section = section, Key = key };
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// This writes only section headers and each entry's description and value, whereas BepInEx
        /// also writes a header naming the plug-in and each setting's type, default and acceptable
        /// values.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var writer = new StreamWriter(path);
            foreach (var group in entries.Values.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (ConfigEntryBase entry in group)
                    writer.WriteLine($"\n## {entry.Description.Description}\n{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                writer.WriteLine();
            }
        }
    }
}
