/*
 * Exposes training-related settings. Most are read through CommonHelper with a fixed default; one
 * is read through FallbackConfigurationReader and range-checked. The nested mail and learner
 * desktop settings share the same reader.
 */
using System.Collections.Generic;

using log4net;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    public class TrainingsSettings : ConfigurationReader
    {
        internal TrainingsSettings(System.Func<string, string> settingsReader) : base(settingsReader)
        { }

        /// <summary>
        /// Each access builds a new wrapper over the same reader; nothing is cached.
        /// </summary>
        public TrainingMailSettings MailSettings => new TrainingMailSettings(_settingReader);

        public TrainingsLearnerDesktopSettings LearnerDesktop => new TrainingsLearnerDesktopSettings(_settingReader);

        /// <summary>
        /// Default 3 Months.
        /// Set value between 1-6. If invalid, falls back to default.
        /// </summary>        
        public int DefaultEndOfFeedbackReminderPeriodMonths()
        {
            var specifcValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.Inhalt.Trainings.DefaultEndOfFeedbackReminderPeriodMonths"
            };

            var val = new FallbackConfigurationReader<int>(_settingReader)
            {
                SpecificValue = specifcValue,
                FallbackValue = specifcValue,
                DefaultValue = 3
            };
            // The valid range is 1 to 6 inclusive; e.g. a value of 8 or 0 is logged, and 3 is
            // returned instead.
            if (val.Value < 1 || val.Value > 6)
            {
                log.ErrorFormat("Invalid value for setting AdminTool.Inhalt.Trainings.DefaultEndOfFeedbackReminderPeriodMonths ({0}), resolving to default: ({1})", val.Value, val.DefaultValue);
                return val.DefaultValue;
            }
            return val.Value;
        }

        public bool DefaultIsWaitingListAutomaticallyAdvanced()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.Inhalt.Trainings.DefaultIsWaitingListAutomaticallyAdvanced"), false);
        }

        public bool DoesTrainerSeeOnlyTrainedEvents()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.Inhalt.Trainings.DoesTrainerSeeOnlyTrainedEvents"), false);
        }

        public bool DoesTrainingHasEducationTimePrecondition()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.Inhalt.Trainings.HasEducationTimePrecondition"), false);
        }

        /// <summary>
        /// CommonHelper.GetInt gets 0 as the default for both week counts.
        /// </summary>
        public int EventFeedbackStartWeeks()
        {
            return CommonHelper.GetInt(_settingReader("AdminTool.Trainings.EventFeedbackStartWeeks"), 0);
        }

        public int EventFeedbackRemindertWeeks()
        {
            return CommonHelper.GetInt(_settingReader("AdminTool.Trainings.EventFeedbackRemindertWeeks"), 0);
        }

        public List<BOTraining.OvernightOption> OvernightOptionsList
        {
            get
            {
                var list = new List<BOTraining.OvernightOption>();
                var getOption = BOTraining.OvernightOption.NotSpecified;
                var settingName = "AdminTool.Inhalt.Trainings.OvernightOptions";
                List<int> settingIntList = new List<int> { 0, 1, 2, 3, 4, 5 };
                // The default list is 0 through 5; each configured int is parsed back into an
                // OvernightOption through its string form.
                foreach (var option in CommonHelper.GetSettingIntList(settingName, settingIntList, _settingReader))
                {
                    // Enum.TryParse accepts any numeric string that fits the underlying type, so a
                    // number with no named member is still added.
                    if (System.Enum.TryParse(option.ToString(), out getOption)) { list.Add(getOption); }
                }
                return list;
            }
        }

        public bool IsQualifiedTrainerMandatory() => CommonHelper.GetBool(_settingReader("AdminTool.Trainings.QualifiedTrainerMandatory"), false);

        private static ILog log = LogManager.GetLogger(typeof(TrainingsSettings));
    }
}
