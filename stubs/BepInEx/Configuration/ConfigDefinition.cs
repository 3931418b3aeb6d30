// Stand-in for BepInEx 5 (BepInEx.Configuration): the section and key that identify a setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        // Characters that would break the .cfg format.
        private static readonly char[] InvalidChars = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public override bool Equals(object obj) =>
            obj is ConfigDefinition other
            && string.Equals(Section, other.Section, StringComparison.Ordinal)
            && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim())
                throw new ArgumentException("Cannot use whitespace characters at the start or end of section and key names", name);
            if (value.IndexOfAny(InvalidChars) >= 0)
                throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }
    }
}
