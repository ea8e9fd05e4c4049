/*
 * Reads which users the qualification notifications job considers: whether locked users are
 * excluded, and which user statuses qualify.
 */
using System.Collections.Generic;
using System.Linq;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    public class QualificationNotificationSettings : ConfigurationReader
    {
        public QualificationNotificationSettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        public bool ExcludeLockedUsersFromNotifications => CommonHelper.GetBool(_settingReader("Jobs.QualificationNotifications.Users.ExcludeLockedUsers"), false);

        public List<AppUser.UserStatus> GetAvailableUserStatusesForNotifications()
        {
            // The default list holds every AppUser.UserStatus value as an int; the configured or
            // default ints are cast back to the enum.
            return CommonHelper.GetSettingIntList("Jobs.QualificationNotifications.Users.AvailableStatusesForNotification", System.Enum.GetValues(typeof(AppUser.UserStatus)).Cast<int>().ToList(), _settingReader).Cast<AppUser.UserStatus>().ToList();
        }
    }
}
