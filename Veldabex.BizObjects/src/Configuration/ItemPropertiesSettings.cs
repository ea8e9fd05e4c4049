/*
 * Groups item property validation settings; MandatoryProperties returns a new MandatorySettings
 * over the same setting reader on each access.
 */
namespace Veldabex.BizObjects.Configuration
{
   public class ItemPropertiesSettings : ConfigurationReader
    {
        internal ItemPropertiesSettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        public MandatorySettings MandatoryProperties => new MandatorySettings(_settingReader);
    }
}
