using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Holds all default values and choices settings of parameters and configuration settings.
    /// </summary>
    public class DefaultValuesSettings : ConfigurationReader
    {
        /// <summary>
        /// Initializes a new object to read default values settings with the given setting reader.
        /// </summary>
        /// <param name="settingReader">The setting reader</param>
        internal DefaultValuesSettings(Func<string, string> settingReader)
            : base(settingReader) { }

        /// <summary>
        /// Gets a <see cref="ItemAuthorizationSettings"/> object with item authorization default values and choices settings.
        /// </summary>
        /// <value>The item authorization <see cref="ItemAuthorizationSettings"/> object.</value>
        public ItemAuthorizationSettings ItemAuthorization { get { return new ItemAuthorizationSettings(_settingReader); } }

        /// <summary>
        /// Gets a <see cref="TargetGroupsAuthorizationSettings"/> object with target groups authorization choice settings.
        /// </summary>
        /// <value>The target groups authorization <see cref="TargetGroupsAuthorizationSettings"/> object.</value>
        public TargetGroupsAuthorizationSettings TargetGroupsAuthorization
        {
            get { return new TargetGroupsAuthorizationSettings(_settingReader); }
        }

        /// <summary>
        /// Gets a <see cref="TrainingParticipantListPrintSettings"/> object with default value for print option in training participant list.
        /// </summary>
        /// <value>The TrainingParticipantListPrintSettings object.</value>
        public TrainingParticipantListPrintSettings TrainingParticipantListPrint { get { return new TrainingParticipantListPrintSettings(_settingReader); } }

        /// <summary>
        /// Gets a <see cref="RatingCategorySettings"/> object with default values for rating categories.
        /// </summary>
        /// <value>The rating category object.</value>
        public RatingCategorySettings RatingCategory { get { return new RatingCategorySettings(_settingReader); } }

        /// <summary>
        /// Gets the rating reminder weeks.
        /// </summary>
        /// <value>The positive number of weeks from reminding the participants to enter their rating after the training event end date</value>
        public int RatingReminderWeeks
        {
            get
            {
                // Default is 2 weeks. The value is not checked for sign, despite the "positive"
                // wording.
                return CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.RatingReminderWeeks"), 2);
            }
        }

        /// <summary>
        /// Gets the initial rating reminder checkbox value.
        /// </summary>
        /// <value><c>true</c> if rating reminder checkbox value shall be pre-checked in rating reminder counter or <c>false</c> otherwise.</value>
        public bool RatingReminderChecked
        {
            get
            {
                return CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.RatingReminderChecked"), false);
            }
        }

        /// <summary>
        /// Gets the Training Titles selection type which will be used to filter the Trainings in dropdown for the Training Titles.
        /// </summary>
        /// <value>The Training Titles selection type.</value>
        public TrainingTitlesSelectionType TrainingsDropdownFilterForTrainingTitlesSelection
        {
            get
            {
                // Any integer is cast to the enum without a range check; the default is 0.
                return (TrainingTitlesSelectionType)CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.Inhalte.Trainings.DropdownFilter.TrainingTitlesSelection"), 0);
            }
        }

        public bool StatusYearResetActive
        {
            get { return CommonHelper.GetBool(_settingReader("Feature.EducationTime.StatusYearReset"), true); }
        }
        public int YearResetStatusFirstAlertWeeks
        {
            get { return CommonHelper.GetInt(_settingReader("Feature.EducationTime.YearResetStatusFirstAlertWeeks"), 4); }
        }
        public int YearResetStatusSecondAlertWeeks
        {
            get { return CommonHelper.GetInt(_settingReader("Feature.EducationTime.YearResetStatusSecondAlertWeeks"), 2); }
        }
        public MailTemplateSettings MailTemplates { get { return new MailTemplateSettings(_settingReader); } }

        public TrainingsSettings Trainings => new TrainingsSettings(_settingReader);

        public bool CalendarYearlyRecertificationActive
        {
            get
            {
                // Both features must be enabled. Each one defaults to false.
                return CommonHelper.GetBool(_settingReader("Feature.Recertification.Enabled"), false)
                    && CommonHelper.GetBool(_settingReader("Feature.CalendarYearlyRecertification"), false);
            }
        }

        public int MandatoryDefaultValue
        {
            get { return CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.Inhalt.EduOffers.GeneralProperty.MandatorySelection"), 0); }
        }
        public bool IsAlertPopUpForUpdateTabEnabled()
        {
            var specificKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.Wbt.ReImport.UpdateTab.AlertPopUp.Enabled" };
            // No fallback key is set, so a missing value goes straight to the default of true.
            var result = new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specificKey,
                DefaultValue = true  
            }.Value;
            return result;
        }

        /// <summary>
        /// Gets the  Exclude Partially Mandatory To Entire Mandatory setting, which determines whether or not
        /// module part should be regarded mandatory if it has been set mandatory for some but not all target 
        /// groups. Effectively, that means the module part will be excluded from completeness calculation for 
        /// users that are part of target groups setting is not set to mandatory.
        /// </summary>
        /// <value>indicates no (<c>false</c>) or yes (<c>true</c>)</value>
        public bool ExcludePartiallyMandatorySelection
        {
            get { return CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.Inhalt.EduOffers.GeneralProperty.ExcludePartiallyMandatorySelection"), false); }
        }

        /// <summary>
        /// Gets a value indicating whether [alternative TAS player].
        /// By default, alternative TAS Player is not applicable.
        /// </summary>
        public bool AlternativeTasPlayerOption
        {
            get { return CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.AlternativeTasPlayerOption"), false); }
        }

        /// <summary>
        /// Gets a value indicating whether [read confirmation]
        /// By default, Read Confirmation is not checked.
        /// </summary>
        public bool ReadConfirmationOption
        {
            get { return CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.ReadConfirmationOption"), false); }
        }

        /// <summary>
        /// Gets a initial value for  sAU:Player.
        /// </summary>
        public int TasPlayerInitialOption
        {
            get
            {
                return CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.TasPlayer.InitialOption"), 2);
            }
        }

        /// <summary>
        /// Configuration to enable or disable the MS Teams compatibility per default for newly created events
        /// </summary>
        public bool TrainerTeamsLinkEnabled
        {
            get { return CommonHelper.GetBool(_settingReader("TrainerTeamsLinkEnabled"), false); }
        }

        public bool CopyTrainingTitleTag2ToTrainingEvent { get { return CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.CopyTrainingTitleTag2ToTrainingEvent"), false); } }

        public List<int> StatusOverride2AlertSpanChoiceWeeks
        {
            get
            {
                // Default choices are 1 to 4 weeks when the setting is absent.
                return CommonHelper.GetSettingIntList("StatusOverride2AlertSpanChoiceWeeks", new List<int> { 1, 2, 3, 4 }, _settingReader);
            }
        }
    }
}
