// Stand-in for BepInEx 5 (BepInEx.Configuration): the type-independent part of a bound setting.
using System;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable != null && !SettingType.IsAssignableFrom(acceptable.ValueType))
                throw new ArgumentException(
                    "configDescription.AcceptableValues is for a different type than the type of this setting");
            // This stub only stores the default. BepInEx also assigns it to BoxedValue here, so
            // every entry starts at its default value and a default of the wrong type fails in the
            // constructor.
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueConverter.ToText(BoxedValue, SettingType);

        // A value that does not parse is logged and ignored; the setting keeps its value.
        public void SetSerializedValue(string value)
        {
            if (!TryParse(value, out object parsed))
                return;
            try
            {
                BoxedValue = parsed;
            }
            catch (Exception e)
            {
                InternalLog.Source.LogWarning($"Config value of setting \"{Definition}\" could not be set. Reason: {e.Message}");
            }
        }

        // Sets the value read from the file without raising SettingChanged or saving (a new entry takes its
        // orphaned value).
        internal void LoadSerializedValue(string value)
        {
            if (TryParse(value, out object parsed))
                SetValueQuietly(parsed);
        }

        private bool TryParse(string value, out object parsed)
        {
            try
            {
                parsed = ValueConverter.FromText(value, SettingType);
                return true;
            }
            catch (Exception e)
            {
                InternalLog.Source.LogWarning(
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                parsed = null;
                return false;
            }
        }

        internal abstract void SetValueQuietly(object value);

        internal T ClampValue<T>(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }

        // The entry's block in the .cfg file.
        internal void WriteTo(StringBuilder sb)
        {
            string description = Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ValueConverter.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)").Append('\n');
            }
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }
    }
}
