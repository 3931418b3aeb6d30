// Stand-in for BepInEx 5 (BepInEx.Configuration): one .cfg file and the settings bound to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that nothing has bound yet; Save writes them back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        /// <summary>
        /// This owner-taking constructor is internal here; in BepInEx it is public.
        /// </summary>
        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        // Save the file whenever a setting's value changes.
        public bool SaveOnConfigSet { get; set; } = true;

        // The bound settings (a snapshot).
        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (_ioLock) return _entries.Keys.ToArray();
            }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_ioLock) return _entries[key];
            }
        }

        // True for a bound setting and for a value read from the file that nothing has bound yet.
        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key) || _orphans.ContainsKey(key);
        }

        // Forgets the setting (bound or only read from the file); the next Save leaves it out.
        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                bool removedEntry = _entries.Remove(key);
                bool removedOrphan = _orphans.Remove(key);
                return removedEntry || removedOrphan;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueConverter.CanConvert(typeof(T)))
                throw new ArgumentException(
                    $"Type {typeof(T)} is not supported by the config system. Supported types: {ValueConverter.SupportedTypesText()}");
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out string fromFile))
                {
                    entry.LoadSerializedValue(fromFile);
                    _orphans.Remove(definition);
                }
                if (SaveOnConfigSet)
                    Save();
                return entry;
            }
        }

        // Re-reads the file: bound settings take the file's values, the rest is kept as unbound values.
        public void Reload()
        {
            // No event follows the re-read here; BepInEx's ConfigFile raises ConfigReloaded after
            // it.
            lock (_ioLock)
            {
                string[] lines = File.ReadAllLines(ConfigFilePath, Encoding.UTF8);
                _orphans.Clear();
                _reloading = true;
                try
                {
                    string section = string.Empty;
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                            continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0)
                            continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        ConfigDefinition definition;
                        try
                        {
                            definition = new ConfigDefinition(section, key);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                            entry.SetSerializedValue(value);
                        else
                            _orphans[definition] = value;
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        // Writes every bound setting and every unbound value read from the file.
        public void Save()
        {
            lock (_ioLock)
            {
                if (_reloading)
                    return;
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name)
                        .Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                    sb.Append('\n');
                }

                var sections = _entries.Keys.Concat(_orphans.Keys)
                    .GroupBy(d => d.Section)
                    .OrderBy(g => g.Key, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section.Key).Append(']').Append('\n');
                    sb.Append('\n');
                    foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                            entry.WriteTo(sb);
                        else
                            sb.Append(definition.Key).Append(" = ").Append(_orphans[definition]).Append('\n');
                        sb.Append('\n');
                    }
                }

                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Called by an entry whose value changed.
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading)
                Save();
        }
    }
}
