// Stand-in for BepInEx 5 (BepInEx): the [BepInPlugin] attribute that marks a plugin class and carries its metadata.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        // Null when the version string could not be parsed.
        public Version Version { get; }
    }
}
