// Stand-in for BepInEx 5 (BepInEx.Configuration): the base of the value restrictions a setting can carry.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        // The setting type this restriction is for.
        internal Type ValueType { get; }

        // Returns the nearest acceptable value.
        internal abstract object Clamp(object value);

        internal abstract bool IsValid(object value);

        // The "# Acceptable ..." comment line written to the .cfg file.
        internal abstract string ToDescriptionString();
    }
}
