// Stand-in for BepInEx, the mod loader that creates Compass inside the game: not a rebuild of it, only the
// members that Compass, its example and its tests call. Settings stay in memory and log lines go to the
// console.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        // Binding a section and key again gives the same entry back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue((section, key), out object entry)) entries.Add((section, key), entry = new ConfigEntry<T>(defaultValue));
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(T defaultValue) => value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
