// Stand-in for BepInEx 5 (BepInEx.Configuration): restricts a setting to a list of values (others become the first).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        internal override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        internal override bool IsValid(object value) =>
            value is T typed && AcceptableValues.Any(v => v != null ? v.Equals(typed) : typed == null);

        internal override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ValueConverter.ToText(v, typeof(T))));
    }
}
