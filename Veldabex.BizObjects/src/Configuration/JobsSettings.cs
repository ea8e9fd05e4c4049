using System;

namespace Veldabex.BizObjects.Configuration
{
    public class JobsSettings : ConfigurationReader
    {
        /// <summary>
        /// Initializes a new object to read Jobs settings with the given setting reader.
        /// </summary>
        /// <param name="settingReader">The setting reader</param>
        internal JobsSettings(Func<string, string> settingReader)
            : base(settingReader) { }

        /// <summary>
        /// Gets a <see cref="LogDataDeletionSettings"/> object.
        /// </summary>
        /// <value>The log data deletion settings object.</value>
        public LogDataDeletionSettings DataDeletion { get { return new LogDataDeletionSettings(_settingReader); } }

        /// <summary>
        /// Gets a <see cref="QualificationNotificationSettings"/> object.
        /// </summary>
        /// <value>The QualificationNotificationSettings settings object.</value>
        public QualificationNotificationSettings QualificationNotifications { get { return new QualificationNotificationSettings(_settingReader); } }
    }

    /// <summary>
    /// Configuration-Section for Log data deletion.
    /// </summary>
    public class LogDataDeletionSettings : ConfigurationReader
    {
        /// <summary>
        /// Initializes a new object to read Log data deletion settings with the given setting reader.
        /// </summary>
        /// <param name="settingReader">The setting reader</param>
        internal LogDataDeletionSettings(Func<string, string> settingReader)
            : base(settingReader) { }

        /// <summary>
        /// Provides the timeframe (in months) for deletion of a particular Log Data Type.
        /// </summary>
        /// <param name="type">The type of logs.</param>
        /// <returns>For specific values the value from config, for global value or if a config value is unavailable the default value is returned</returns>
        public int LogsTimeFrameMonths(LogDataEnum type)
        {
            // One key pattern serves both lookups. For example, type Login tries
            // Jobs.Deletion.Logs.Login.TimeFrame and then Jobs.Deletion.Logs.All.TimeFrame.
            string settingSpecificKey = "Jobs.Deletion.Logs.{0}.TimeFrame";

            var specificKey = new DynamicConfigurationValue() { Key = settingSpecificKey, Placeholders = new object[] { type.ToString() } };
            var fallbackKey = new DynamicConfigurationValue() { Key = settingSpecificKey, Placeholders = new object[] { LogDataEnum.All.ToString() } };
            // No DefaultValue is assigned, so when both keys are missing the result is
            // default(int), which is 0 months.
            var result = new FallbackConfigurationReader<int>(_settingReader)
            {
                SpecificValue = specificKey,
                FallbackValue = fallbackKey,
            }.Value;
            return result;
        }

        public int UserTimeFrameMonths()
        {
            string settingSpecificKey = "Jobs.Deletion.Users.Retired.TimeFrame";

            var specificKey = new DynamicConfigurationValue() { Key = settingSpecificKey };
            // Without a configured value, retired users use 120 months, which is ten years.
            var result = new FallbackConfigurationReader<int>(_settingReader)
            {
                SpecificValue = specificKey,
                DefaultValue = 120
            }.Value;
            return result;
        }

        /// <summary>
        /// Enumeration to process the logs globally or individually within one process / iteration.
        /// </summary>
        public enum LogDataEnum
        {
            /// <summary>
            /// Global setting type to delete process all logdata types at once.
            /// </summary>
            All = 0,

            /// <summary>
            /// Individual process for LoginLogs.
            /// </summary>
            Login = 1,

            /// <summary>
            /// Individual process for ActionLogs.
            /// </summary>
            ActionLog = 2,

            /// <summary>
            /// Individual process for SystemLogs.
            /// </summary>
            SystemLog = 3
        }
    }
}
