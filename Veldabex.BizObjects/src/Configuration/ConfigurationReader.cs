using System;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Wrapper for easily reading configuration sections.
    /// </summary>
    public class ConfigurationReader
    {
        protected Func<string, string> _settingReader;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationReader"/> class and sets the name.
        /// </summary>
        /// <param name="settingReader">Function providing configuration value as string by string key. Must implement global Veldabex configuration.</param>
        public ConfigurationReader(Func<string, string> settingReader)
        {
            // A null reader is rejected here, so subclasses can call _settingReader without
            // checking it.
            if (settingReader == null)
            {
                throw new System.ArgumentException("missing parameter for ConfigurationReader, 'settingReader' is mandatory to retrieve specific configuration information");
            }
            _settingReader = settingReader;
        }
    }


    /// <summary>
    /// Holds parameters for generating of dynamic configuration keys.
    /// </summary>
    public class DynamicConfigurationValue
    {
        public string Key { get; set; }

        public object[] Placeholders { get; set; }

        /// <summary>
        /// Returns key value with replaced placeholders.
        /// </summary>
        /// <returns>Key with placeholders resolved</returns>
        public override string ToString()
        {
            if (Placeholders == null)
            {
                // Without placeholders, Key is formatted with no arguments. Braces in Key would
                // then throw a FormatException.
                Placeholders = new object[] { };
            }
            return string.Format(Key, Placeholders);
        }
    }
    /// <summary>
    /// Provides support for different setting granularities for dynamically generated keys.
    /// It will also support a non-dynamic key by simply not providing any Placeholders.
    /// Specific values always have precedence over fallback values.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class FallbackConfigurationReader<T> : ConfigurationReader
    {
        public FallbackConfigurationReader(Func<string, string> setting) : base(setting)
        {
            // The default SpecificValue has a null Key. string.Format throws on a null format, so
            // callers must set SpecificValue.
            SpecificValue = new DynamicConfigurationValue();
        }
        /// <summary>
        /// Configuration value preferred over FallbackValue, if exists.
        /// </summary>
        public DynamicConfigurationValue SpecificValue { get; set; }

        /// <summary>
        /// Configuration value used if SpecificValue is not defined or does not exist.
        /// </summary>
        public DynamicConfigurationValue FallbackValue { get; set; }

        /// <summary>
        /// Default value if value does not exist for both keys and will not be taken from configuration.
        /// </summary>
        public T DefaultValue { get; set; }

        /// <summary>
        /// Provides the configured value or the default value if not existing.
        /// </summary>
        public T Value
        {
            get
            {
                string keyValue = _settingReader(SpecificValue.ToString());

                // if no specific value provided, fallback if possible
                if (string.IsNullOrEmpty(keyValue) && FallbackValue != null)
                {
                    keyValue = _settingReader(FallbackValue.ToString());
                }

                if (string.IsNullOrEmpty(keyValue))
                {
                    return DefaultValue;
                }

                var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                // Conversion uses the invariant culture through TypeDescriptor. Enums accept names
                // or numbers, and text that cannot be converted throws.
                return (T)converter.ConvertFromInvariantString(keyValue);
            }
        }
    }
}
