/*
 * Decides whether a setting is a key binding: exactly KeyCode or KeyboardShortcut, or any type
 * whose full name contains KeyboardShortcut in any letter case. ConfigDiscovery uses this to sort
 * binding sections and entries first.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace TorsaZo
{
    // Detects key-binding settings (KeyCode or KeyboardShortcut).
    internal static class ClientLocalBindings
    {
        internal static bool IsBinding(ConfigEntryBase entry)
        {
            if (entry == null) return false;
            Type t = entry.SettingType;
            if (t == null) return false;
            if (t == typeof(KeyCode) || t == typeof(KeyboardShortcut)) return true;
            string fullName = t.FullName ?? string.Empty;
            return fullName.IndexOf("KeyboardShortcut", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
