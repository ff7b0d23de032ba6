// Stand-in for BepInEx.Configuration.ConfigDefinition, ConfigEntryBase and ConfigEntry<T>
// (BepInEx loader host): one bound setting, its value kept within its acceptable values and
// written to the file as invariant text.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition) { Definition = definition; }

        public ConfigDefinition Definition { get; }

        internal abstract string Describe();
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);

        internal static string Write(object item) => item switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => item?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            this.description = description;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.OnSettingChanged();
            }
        }

        private T Clamp(T candidate) =>
            description?.AcceptableValues == null ? candidate : (T)description.AcceptableValues.Clamp(candidate);

        internal override string Describe() =>
            (string.IsNullOrEmpty(description?.Description) ? "" : "## " + description.Description.Replace("\n", "\n## ") + "\n") +
            "# Setting type: " + typeof(T).Name + "\n# Default value: " + Write(defaultValue) + "\n" +
            (description?.AcceptableValues == null ? "" : "# " + description.AcceptableValues.Describe() + "\n");

        internal override string GetSerializedValue() => Write(value);

        // A stored text that does not parse as T leaves the value as it is.
        internal override void SetSerializedValue(string text)
        {
            // This stub silently skips only format, argument and overflow errors; BepInEx catches
            // any parse failure and logs a warning before ignoring the value.
            try
            {
                value = Clamp((T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)));
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException) { }
        }
    }
}
