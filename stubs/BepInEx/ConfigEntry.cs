// Stand-in for BepInEx's config entries (BepInEx.Configuration.ConfigEntryBase, ConfigEntry<T>) and
// their acceptable values (AcceptableValueRange<T> clamps, AcceptableValueList<T> falls back to the
// first value).
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// No check is made here that the setting's type can be converted or that the acceptable
        /// values are of that type, where BepInEx throws an ArgumentException for either, so a
        /// mismatched acceptable-value list only fails later as a cast error in Clamp.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        // Text that does not read as the setting's type is ignored, as BepInEx does, with a warning.
        public void SetSerializedValue(string value)
        {
            object read;
            try { read = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception)
            {
                new ManualLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition.Section + "." + Definition.Key
                    + "\" could not be read and will be ignored: " + value);
                return;
            }
            BoxedValue = read;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Setting a new value writes the file (SaveOnConfigSet), then raises SettingChanged.
        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Changed();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        T Clamp(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(_min, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(_max, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values");
            _values = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return Array.IndexOf(_values, (T)value) >= 0 ? value : _values[0];
        }

        public override string ToDescriptionString()
        {
            var names = new string[_values.Length];
            for (int i = 0; i < names.Length; i++) names[i] = TomlTypeConverter.ConvertToString(_values[i], typeof(T));
            return "# Acceptable values: " + string.Join(", ", names);
        }
    }
}
