/*
 * Stand-in for BepInEx, the plug-in loader: the plug-in base class with its Logger and Config, the
 * plug-in attributes, a config file whose entries keep their default unless a plain `key = value`
 * line in the file sets them to a value that parses, and a log source that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// Imitates BepInEx enough to load the plug-in, bind settings from key = value lines and log to
    /// the console.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute { public BepInDependency(string guid) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string guid) { } }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Where the loader reads plug-in config files from; the host sets it.</summary>
        public static string ConfigFolder = ".";

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
            Config = new Configuration.ConfigFile(Path.Combine(ConfigFolder, (info?.GUID ?? GetType().Name) + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        protected Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#")) _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // Matches the key without its section and never writes the file, unlike BepInEx, which
            // keys entries by section and saves defaults on Bind.
            if (_values.TryGetValue(key, out string text))
            {
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception error) { Log.LogWarning($"Setting [{section}] {key} = \"{text}\" does not parse and keeps its default: {error.Message}"); }
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        public T Value
        {
            get => _value;
            // Fires on every set, unlike BepInEx, which skips an unchanged value.
            set { _value = value; SettingChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler SettingChanged;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
    }
}
