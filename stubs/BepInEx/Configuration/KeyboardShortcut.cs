// Stand-in for BepInEx 5 (BepInEx.Configuration): a key with optional modifier keys, stored as "K + LeftControl".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private static readonly char[] Separators = { ' ', '+', ',', ';', '|' };

        // Main key first, then the modifiers (distinct, without None or the main key, by key value).
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            KeyCode[] mods = (modifiers ?? Array.Empty<KeyCode>())
                .Where(k => k != KeyCode.None && k != mainKey)
                .Distinct()
                .OrderBy(k => (int)k)
                .ToArray();
            if (mainKey == KeyCode.None && mods.Length > 0)
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _allKeys = new[] { mainKey }.Concat(mods).ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => (_allKeys ?? Array.Empty<KeyCode>()).Skip(1);

        public override string ToString() => Serialize();

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode k in Modifiers) hash = hash * 31 + (int)k;
            return hash;
        }

        internal string Serialize() =>
            MainKey == KeyCode.None ? KeyCode.None.ToString() : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        // Throws FormatException on an unknown key name.
        internal static KeyboardShortcut Deserialize(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            string[] parts = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return Empty;
            var keys = new KeyCode[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // BepInEx's own Deserialize catches a failure like this, logs an error and returns
                // Empty. This stub lets the FormatException reach the caller instead.
                if (!Enum.TryParse(parts[i], true, out keys[i]) || !Enum.IsDefined(typeof(KeyCode), keys[i]))
                    throw new FormatException("'" + parts[i] + "' is not a KeyCode name");
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
