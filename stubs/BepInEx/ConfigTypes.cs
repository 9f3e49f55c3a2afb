// Stand-in for BepInEx's ConfigDefinition, ConfigDescription, AcceptableValueBase and AcceptableValueRange<T>,
// plus the text conversion the .cfg file uses.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = Check(section, nameof(section), "");
            Key = Check(key, nameof(key), "=");
        }

        /// <summary>
        /// This stub trims surrounding whitespace and rejects only line breaks, plus '=' in keys;
        /// BepInEx throws on leading or trailing whitespace and also rejects tab, backslash, quotes
        /// and square brackets in both section and key.
        /// </summary>
        private static string Check(string value, string name, string forbidden)
        {
            if (value == null) throw new ArgumentNullException(name);
            value = value.Trim();
            if (value.IndexOfAny(("\r\n" + forbidden).ToCharArray()) >= 0)
                throw new ArgumentException("Config " + name + " cannot contain line breaks" + (forbidden.Length > 0 ? " or " + forbidden : ""), name);
            return value;
        }

        public bool Equals(ConfigDefinition other)
            => other is not null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigValueText.ToText(MinValue) + " to " + ConfigValueText.ToText(MaxValue);
    }

    /// <summary>Invariant-culture text form of setting values: bool as true/false, float/double round-trip, enums by name.</summary>
    internal static class ConfigValueText
    {
        /// <summary>
        /// Any IConvertible type counts as supported here; BepInEx accepts only types it has
        /// converters for, including Unity's Color and vector types, which are not IConvertible.
        /// </summary>
        internal static bool Supports(Type type) => typeof(IConvertible).IsAssignableFrom(type);

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
