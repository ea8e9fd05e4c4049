using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Entry point for learner desktop UI settings; each accessor builds a fresh reader.
    /// </summary>
    public class UISettings : ConfigurationReader
    {
        internal UISettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        public ItemInfoViewsSettings ItemInfoViews => new ItemInfoViewsSettings(_settingReader);
        public LearnerProfileSettings LearnerProfiles(LearnerProfileSettings.Tabs tab) => new LearnerProfileSettings(tab, _settingReader);
        public CurriculumInitialViewSettings CurriculumInitialView => new CurriculumInitialViewSettings(_settingReader);
        public ItemTypeBackgroundSettings ItemTypeBackground(ItemType type) => new ItemTypeBackgroundSettings(type, _settingReader);

        /// <summary>
        /// Overrides the Control-Text of the trainings location type in the LearnerDesktop.
        /// Returns the static BoTrainings.LocationType({totalTrainingsCount}, {virtualTrainingsCount},...) if no database value is stored.
        /// </summary>
        /// <param name="totalTrainingsCount">Mandatory</param>
        /// <param name="virtualTrainingsCount">Mandatory</param>
        /// <param name="hybridTrainingsCount">Optional</param>
        /// <param name="localizationReader">Mandatory</param>
        public TrainingTitleLocationTypeSettings TrainingTitleLocationType(int? totalTrainingsCount, int? virtualTrainingsCount, 
                                                                            int? hybridTrainingsCount, System.Func<string, string> localizationReader) 
            => new TrainingTitleLocationTypeSettings(totalTrainingsCount, virtualTrainingsCount, hybridTrainingsCount, _settingReader, localizationReader);

        /// <summary>
        /// Overrides the Control-Text of the trainings location type in the LearnerDesktop.
        /// Returns the static BoTrainings.LocationType(bool? isVirutalTraining = null, bool? isHybridTraining = null, null) if no database value is stored.
        /// </summary>
        /// <param name="isVirtualTraining">Mandatory</param>
        /// <param name="isHybridTraining">Optional</param>
        /// <param name="localizationReader">Mandatory</param>
        public TrainingTitleLocationTypeSettings TrainingTitleLocationType(bool? isVirtualTraining, bool? isHybridTraining, System.Func<string, string> localizationReader)
            => new TrainingTitleLocationTypeSettings(isVirtualTraining, isHybridTraining, _settingReader, localizationReader);
    }
}
