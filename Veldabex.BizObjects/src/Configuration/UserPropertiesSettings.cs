/*
 * Groups user property settings; CustomDateAttribute returns a new CustomDateAttributeSettings
 * over the same reader on each access.
 */
namespace Veldabex.BizObjects.Configuration
{
    public class UserPropertiesSettings : ConfigurationReader
    {
        internal UserPropertiesSettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        public CustomDateAttributeSettings CustomDateAttribute => new CustomDateAttributeSettings(_settingReader);
    }
}
