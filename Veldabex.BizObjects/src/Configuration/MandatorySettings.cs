/*
 * Answers validation questions about mandatory item fields and field limits. Each answer is
 * resolved either through FallbackConfigurationReader with a specific key, an optional fallback
 * key and a default, or through CommonHelper with a default.
 */
using WELRODOR.Utils;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class MandatorySettings : ConfigurationReader
    {
        internal MandatorySettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        /// <summary>
        /// Only for SCORM ItemTypes currently: Manual, PDF, WBT, WEB. IF not defined for any other type, it will be false
        /// </summary>
        public bool IsTagMandatory(ItemType itemType)
        {
            var specifcValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.Validations.{0}.Tag.Mandatory",
                Placeholders = new object[] { itemType.ToString() }
            };

            // The fallback uses the same key pattern filled with SI_ItemTypeCount, standing for
            // all item types at once; false is the default.
            var fallbackValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.Validations.{0}.Tag.Mandatory",
                Placeholders = new object[] { ItemType.SI_ItemTypeCount }
            };

            return new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specifcValue,
                FallbackValue = fallbackValue,
                DefaultValue = false
            }.Value;
        }

        /// <summary>
        /// CommonHelper.GetInt gets -1 as the default for the maximum length.
        /// </summary>
        public int Tag2MaxLenght => CommonHelper.GetInt(_settingReader("AdminTool.Validations.Tag2.MaxLenght"), -1);

        public bool IsExternalItemCategoryMandatory()
        {
            var specifcValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.Validations.ExternalItem.Category.Mandatory"
            };

            // Only a specific key is given here, with no fallback value; false is the default.
            return new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specifcValue,
                DefaultValue = false
            }.Value;
        }
    }
}
