// Stand-in for BepInEx 5 (BepInEx.Configuration): a bound setting of type T.
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Clamped through the description's AcceptableValues; a real change raises SettingChanged and, when the
        // file's SaveOnConfigSet is on, saves the file.
        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value))
                    return;
                _typedValue = value;
                // Only the file's save follows here; BepInEx's ConfigFile also raises its own
                // SettingChanged event for the changed entry.
                ConfigFile.OnSettingChanged();
                EventHandler handlers = SettingChanged;
                if (handlers == null)
                    return;
                foreach (EventHandler handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(this, EventArgs.Empty);
                    }
                    catch (Exception e)
                    {
                        InternalLog.Source.LogError(e);
                    }
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetValueQuietly(object value) => _typedValue = ClampValue((T)value);
    }
}
