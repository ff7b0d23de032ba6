// Stand-in for BepInEx.Configuration.ConfigFile (BepInEx loader host): a .cfg text file of
// "[Section]" headers and "Key = value" lines. Values stored in the file wait as orphaned
// entries until their key is bound; Bind, Remove and value changes rewrite the file while
// SaveOnConfigSet is on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                orphanedEntries[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// This stub binds any T; BepInEx throws ArgumentException when T has no registered TOML
        /// type converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphanedEntries.Remove(definition, out string stored)) entry.SetSerializedValue(stored);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // The entry and its stored value are dropped; the next save leaves the key out.
        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key);
            if (SaveOnConfigSet) Save();
            return removed;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine();
            text.Append("## Plugin GUID: ").AppendLine(owner.GUID);
            var lines = entries.Values.Select(e => (e.Definition, Text: e.Describe() + e.Definition.Key + " = " + e.GetSerializedValue()))
                .Concat(orphanedEntries.Select(o => (Definition: o.Key, Text: o.Key.Key + " = " + o.Value)));
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().Append('[').Append(section.Key).AppendLine("]");
                foreach (var line in section) text.AppendLine().AppendLine(line.Text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
