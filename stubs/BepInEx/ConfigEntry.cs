// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting and its value.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues of " + definition + " are for " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name);
        }

        protected object ClampValue(object value)
            => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal string GetSerializedValue() => ConfigValueText.ToText(BoxedValue);

        internal void Load(string text, bool notify)
        {
            object parsed;
            // Only these four exception types are caught and logged here, so any other parsing
            // error propagates; BepInEx catches any exception while parsing a stored value and
            // logs the same warning.
            try { parsed = ConfigValueText.FromText(text, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                ConfigFile.Warn("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text);
                return;
            }
            SetBoxed(parsed, notify);
        }

        internal abstract void SetBoxed(object value, bool notify);

        internal void WriteDescription(StringBuilder text)
        {
            string nl = Environment.NewLine;
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    text.Append("## ").Append(line).Append(nl);
            text.Append("# Setting type: ").Append(SettingType.Name).Append(nl);
            text.Append("# Default value: ").Append(ConfigValueText.ToText(DefaultValue)).Append(nl);
            // An enum with no acceptable-value list gets only its names here; BepInEx also writes
            // a line for enums marked [Flags] saying several values can be combined with commas.
            if (Description.AcceptableValues != null)
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append(nl);
            else if (SettingType.IsEnum)
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append(nl);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set => SetBoxed(value, true);
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override void SetBoxed(object value, bool notify)
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
            _value = clamped;
            if (!notify) return;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnEntryChanged();
        }
    }
}
