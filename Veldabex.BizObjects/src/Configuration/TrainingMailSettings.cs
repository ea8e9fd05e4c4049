/*
 * Reads training mail settings: the export format for attached participant lists and the start
 * date for event feedback mails.
 */
using System;

using log4net;

using WELRODOR.Utils;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class TrainingMailSettings : ConfigurationReader
    {
        public TrainingMailSettings(Func<string, string> settingReader) : base(settingReader)
        { }

        public ExportFormat GetParticipantListExportFormat()
        {
            var configValue = _settingReader("AdminTool.Trainings.Mail.ParticipantListAttachmentFormat");
            var format = default(ExportFormat);
            // Parsing ignores case; on failure, a null value included, an error is logged and
            // format holds default(ExportFormat), which is then returned.
            if (!Enum.TryParse(configValue, true, out format))
            {
                Log.ErrorFormat("Failed to parse valid '{0}' enum value from configuration value '{1}'", typeof(ExportFormat).FullName, configValue);
            }
            return format;
        }

        /// <summary>
        /// A nullable date that CommonHelper.GetDate parses from the raw setting.
        /// </summary>
        public DateTime? EventFeedbackStartDate => CommonHelper.GetDate(_settingReader("AdminTool.Trainings.Mail.EventFeedbackStartDate"));

        private static readonly ILog Log = LogManager.GetLogger(typeof(TrainingMailSettings));
    }
}
