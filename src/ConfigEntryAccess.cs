/*
 * Reads flags from the description tags of a BepInEx config entry to decide whether the entry is
 * read-only and whether its setting name is hidden. Tags of type ConfigurationManagerAttributes
 * are read directly. Any other tag is probed by reflection for a public or non-public instance
 * property or field of type bool? with the matching name.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;

namespace TorsaZo
{
    internal static class ConfigEntryAccess
    {
        internal static bool IsReadOnly(ConfigEntryBase entry)
        {
            var tags = entry?.Description?.Tags;
            if (tags == null || tags.Length == 0)
                return false;

            // Later tags overwrite earlier values, so the last tag that sets a flag wins. ReadOnly
            // takes precedence over IsAdminOnly, and the result is false when neither is set. For
            // example, ReadOnly=false with IsAdminOnly=true gives false.
            bool? readOnly = null;
            bool? adminOnly = null;
            foreach (var tag in tags)
            {
                if (tag == null) continue;
                if (tag is ConfigurationManagerAttributes cma)
                {
                    if (cma.ReadOnly.HasValue) readOnly = cma.ReadOnly;
                    if (cma.IsAdminOnly.HasValue) adminOnly = cma.IsAdminOnly;
                    continue;
                }
                var tagReadOnly = GetNullableBoolProperty(tag, "ReadOnly");
                if (tagReadOnly.HasValue) readOnly = tagReadOnly;
                var tagAdminOnly = GetNullableBoolProperty(tag, "IsAdminOnly");
                if (tagAdminOnly.HasValue) adminOnly = tagAdminOnly;
            }
            return readOnly ?? adminOnly ?? false;
        }

        internal static bool HidesSettingName(ConfigEntryBase entry)
        {
            var tags = entry?.Description?.Tags;
            if (tags == null) return false;
            foreach (var tag in tags)
            {
                if (tag == null) continue;
                if (tag is ConfigurationManagerAttributes cma && cma.HideSettingName == true) return true;
                // Unlike IsReadOnly's last-wins rule, the first tag that sets HideSettingName to
                // true decides, and an explicit false on a later tag cannot undo it.
                if (GetNullableBoolMember(tag, "HideSettingName") == true) return true;
            }
            return false;
        }

        private static bool? GetNullableBoolProperty(object tag, string name)
        {
            return GetNullableBoolMember(tag, name);
        }

        internal static bool? GetNullableBoolMember(object tag, string name)
        {
            var type = tag.GetType();
            const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var property = type.GetProperty(name, Flags);
            // Only members declared exactly as bool? count. A plain bool property with this name
            // is ignored, and the lookup falls through to a field of the same name.
            if (property != null && property.PropertyType == typeof(bool?))
                return (bool?)property.GetValue(tag, null);
            var field = type.GetField(name, Flags);
            if (field != null && field.FieldType == typeof(bool?))
                return (bool?)field.GetValue(tag);
            return null;
        }
    }
}
