/*
 * Provides the default target group authorization rights for the org unit and global scopes, each
 * read through FallbackConfigurationReader<Right> with Right.Edit as the default.
 */
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class TargetGroupsAuthorizationSettings : ConfigurationReader
    {
        internal TargetGroupsAuthorizationSettings(System.Func<string, string> settingsReader) : base(settingsReader)
        { }

        public Right GetOrgUnitValue()
        {
            var specifcOrgUnitValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.TargetGroupsAuthorization.OrgUnit"
            };

            // Specific and fallback values name the same key, so no separate, wider setting stands
            // behind the org unit key.
            var fallbackOrgUnitValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.TargetGroupsAuthorization.OrgUnit"
            };

            var orgUnit = new FallbackConfigurationReader<Right>(_settingReader)
            {
                SpecificValue = specifcOrgUnitValue,
                FallbackValue = fallbackOrgUnitValue,
                DefaultValue = Right.Edit
            }.Value;

            return orgUnit;
        }

        public Right GetGlobalValue()
        {
            var specifcValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.TargetGroupsAuthorization.Global"
            };

            var fallbackValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.TargetGroupsAuthorization.Global"
            };

            // Same pattern as GetOrgUnitValue: one key serves in both roles and Right.Edit is the
            // default.
            var global = new FallbackConfigurationReader<Right>(_settingReader)
            {
                SpecificValue = specifcValue,
                FallbackValue = fallbackValue,
                DefaultValue = Right.Edit
            }.Value;

            return global;
        }
    }
}
