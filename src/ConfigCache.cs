/*
 * These are plain holders filled by ConfigDiscovery. A DiscoveredPlugin keeps metadata, the plugin
 * instance and its sections. Each DiscoveredSection keeps the entries that share one section name.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace TorsaZo
{
    internal sealed class DiscoveredPlugin
    {
        public string Guid;
        public string Name;
        public string Version;
        public BaseUnityPlugin Plugin;
        public List<DiscoveredSection> Sections = new List<DiscoveredSection>();
    }

    internal sealed class DiscoveredSection
    {
        public string Name;
        public List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
    }
}
