// Stand-in for BepInEx 6 (IL2CPP), the mod loader that loads Netstat into GTFO: the plug-in
// attributes and base class, log sources that write to the console, and the .cfg config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub drops the arguments; BepInEx keeps them as the plug-in's GUID, name and
        /// version, which it uses to identify the plug-in.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// This stub ignores the arguments; BepInEx records them and skips loading the plug-in
        /// while a hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub builds the path from the working directory, unlike BepInEx, which places the
        /// config folder inside its own folder in the game directory.
        /// </summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        // Like BepInEx's console, which leaves out the Debug level unless it is set to show it.
        public void LogDebug(object data) { }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogFatal(object data) => Log("Fatal", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section = "", Key = "", Description = "";

        internal abstract string Serialized { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                    return;
                _value = value;
                _file.Save();
                _file.OnSettingChanged();
            }
        }

        internal override string Serialized => ConfigFile.Write(_value);
    }

    /// <summary>A .cfg file: [Section], "# description" and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private static readonly JsonSerializerOptions s_json = new() { IncludeFields = true };
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        /// <summary>
        /// This stub ignores saveOnInit; in BepInEx it writes a missing file at once. Here the file
        /// is written only by Bind and by the Value setter.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
            {
                foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line[1..^1];
                    else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                        _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler? SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = Read<T>(text);
                }
                catch (Exception e) when (e is FormatException or ArgumentException or JsonException)
                {
                    Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{section}.{key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
                }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var entry in group)
                    lines.AddRange(new[] { $"# {entry.Description}", $"{entry.Key} = {entry.Serialized}", "" });
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Write<T>(T value) => value switch
        {
            string s => s,
            Enum e => e.ToString(),
            _ => JsonSerializer.Serialize(value, s_json),
        };

        private static T Read<T>(string text)
        {
            if (typeof(T) == typeof(string))
                return (T)(object)text;
            if (typeof(T).IsEnum)
                return (T)Enum.Parse(typeof(T), text, true);
            return JsonSerializer.Deserialize<T>(text, s_json)!;
        }
    }
}
