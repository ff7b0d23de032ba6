// Stand-in for BepInEx.Configuration.ConfigDescription, AcceptableValueBase and
// AcceptableValueRange<T> (BepInEx loader host): a setting's description and the range its
// values are clamped into.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        /// <summary>
        /// This stub accepts any pair of bounds; BepInEx throws ArgumentException unless minValue
        /// is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;

        internal override string Describe() =>
            "Acceptable value range: From " + ConfigEntryBase.Write(min) + " to " + ConfigEntryBase.Write(max);
    }
}
