// Stand-in for BepInEx 5 (BepInEx.Configuration): a setting's description, acceptable values and tags.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx throws
            // ArgumentNullException.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }
}
