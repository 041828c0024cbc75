// Stand-in for ServerSync, which keeps a mod's settings in step with the server's. It keeps the
// entries it is given and their flags; while no server is connected it only records them.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class OwnConfigEntryBase
    {
        public OwnConfigEntryBase(ConfigEntryBase entry) => BaseConfig = entry;
        public ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> entry) : base(entry) => SourceConfig = entry;
        public ConfigEntry<T> SourceConfig { get; }
    }

    public class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();

        public ConfigSync(string name) => Name = name;

        /// <summary>True while values from the server are being written into the entries.</summary>
        public static bool ProcessingServerUpdate { get; set; }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public bool ModRequired { get; set; }
        public bool IsLocked { get; set; }
        public IReadOnlyList<OwnConfigEntryBase> Entries => _entries;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }
    }
}
