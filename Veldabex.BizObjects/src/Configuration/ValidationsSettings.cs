/*
 * Groups validation settings; ItemProperties builds a new ItemPropertiesSettings over the same
 * reader on each access.
 */
namespace Veldabex.BizObjects.Configuration
{
    public class ValidationsSettings : ConfigurationReader
    {
        internal ValidationsSettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        public ItemPropertiesSettings ItemProperties => new ItemPropertiesSettings(_settingReader);
    }
}
