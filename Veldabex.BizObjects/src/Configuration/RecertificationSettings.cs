/*
 * Gates recertification functions and mail categories on the Feature.Recertification.Enabled flag.
 */
using log4net;
using System;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    public class RecertificationSettings : ConfigurationReader
    {
        internal RecertificationSettings(Func<string, string> settingsReader) : base(settingsReader)
        {

        }

        public bool Enabled() => CommonHelper.GetBool(_settingReader("Feature.Recertification.Enabled"), false);

        public bool FunctionEnabled(Core.Enums.Function func)
        {
            // && binds tighter than ||, so with the feature on every function is enabled; with it
            // off, only these four recertification controls are disabled.
            return Enabled() || func != Core.Enums.Function.RecertificationsNotSuccessfull_FilterButton && func != Core.Enums.Function.RecertificationsFromWithinAReminderPeriod_FilterButton && func != Core.Enums.Function.RecertificationStatus_ColumnHeaderLinkButton && func != Core.Enums.Function.RecertificationMenuEditPopup_UserComboBox;
        }

        public bool MailCategoryEnabled(string category)
        {
            // With the feature off, only the exact category "StatusOverride" is disabled; the
            // comparison is ordinal and case-sensitive.
            return Enabled() || category != "StatusOverride";
        }

        private static ILog log = LogManager.GetLogger(typeof(RecertificationSettings));
    }
}
