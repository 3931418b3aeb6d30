// Stand-in for BepInEx 5 (BepInEx.Configuration): restricts a setting to MinValue..MaxValue.
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            // Equal bounds pass in this stub. BepInEx 5 throws unless min is strictly below max.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override bool IsValid(object value) =>
            MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + ValueConverter.ToText(MinValue, typeof(T))
            + " to " + ValueConverter.ToText(MaxValue, typeof(T));
    }
}
