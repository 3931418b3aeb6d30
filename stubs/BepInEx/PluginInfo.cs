// Stand-in for BepInEx 5 (BepInEx): what the chainloader knows about one loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        // Path of the plugin's dll (empty for an assembly loaded from memory).
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}
