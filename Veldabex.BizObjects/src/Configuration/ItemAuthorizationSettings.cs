using System;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Configuration-Section for item authorization settings.
    /// </summary>
    public class ItemAuthorizationSettings : ConfigurationReader
    {
        /// <summary>
        /// Initializes a new object to read item authorization settings with the given setting reader.
        /// </summary>
        /// <param name="settingReader">The setting reader</param>
        internal ItemAuthorizationSettings(Func<string, string> settingReader)
            : base(settingReader) { }

        /// <summary>
        /// Returns the item authorization setting for organizational units.
        /// </summary>
        /// <param name="itemType">Item type.</param>
        /// <returns>The item type's setting value or the all-item-types value if not existent or Read if neither is configured.</returns>
        public Right GetOrgUnitValue(ItemType itemType)
        {
            // Each method looks up the item-type key first, then the AllItemTypes key, then falls
            // back to Right.Read. For example, OrgUnit.Course is tried before
            // OrgUnit.AllItemTypes.
            var settingSpecificKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.ItemAuthorization.OrgUnit.{0}", Placeholders = new object[] { itemType.ToString() } };
            var settingFallbackKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.ItemAuthorization.OrgUnit.{0}", Placeholders = new object[] { ItemType.AllItemTypes } };
            var result = new FallbackConfigurationReader<Right>(_settingReader)
            {
                SpecificValue = settingSpecificKey,
                FallbackValue = settingFallbackKey,
                DefaultValue = Right.Read
            }.Value;
            return result;
        }

        /// <summary>
        /// Returns the item authorization setting for global.
        /// </summary>
        /// <param name="itemType">Item type.</param>
        /// <returns>The item type's setting value or the all-item-types value if not existent or Read if neither is configured.</returns>
        public Right GetGlobalValue(ItemType itemType)
        {
            var settingSpecificKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.ItemAuthorization.Global.{0}", Placeholders = new object[] { itemType.ToString() } };
            var settingFallbackKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.ItemAuthorization.Global.{0}", Placeholders = new object[] { ItemType.AllItemTypes } };
            var result = new FallbackConfigurationReader<Right>(_settingReader)
            {
                SpecificValue = settingSpecificKey,
                FallbackValue = settingFallbackKey,
                DefaultValue = Right.Read
            }.Value;
            return result;
        }
        
        /// <summary>
        /// Returns the item authorization setting for inherit.
        /// </summary>
        /// <param name="itemType">Item type.</param>
        /// <returns>The item type's setting value or default false if not existent.</returns>
        public bool GetInheritValue(ItemType itemType)
        {
            var settingSpecificKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.ItemAuthorization.Inherit.{0}", Placeholders = new object[] { itemType.ToString() } };
            var settingFallbackKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.ItemAuthorization.Inherit.{0}", Placeholders = new object[] { ItemType.AllItemTypes } };
            // Here the default is false when neither key is set.
            var result = new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = settingSpecificKey,
                FallbackValue = settingFallbackKey,
                DefaultValue = false
            }.Value;
            return result;
        }
    }
}
