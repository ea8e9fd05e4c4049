/*
 * Builds the learner desktop's location type label for trainings from counts of regular, virtual
 * and hybrid trainings. Two constructors set those counts, either from totals or from flags for a
 * single training. LocationType then reads a format setting, fills in localized texts only for the
 * nonzero counts and adjusts the separators so that only the parts present are joined.
 */
using System;

namespace Veldabex.BizObjects.Configuration
{
    public class TrainingTitleLocationTypeSettings : ConfigurationReader
    {
        private int _regularTrainingsCount;
        private int _virtualTrainingsCount;
        private int _hybridTrainingsCount;
        private Func<string, string> _localizationReader;
        /// <summary>
        /// Separator texts searched for in the format: " / " sits between regular and virtual, " //
        /// " before hybrid.
        /// </summary>
        private const string _separator = " / ";
        private const string _separatorHybrid = " // ";
        private const string _regularTrainingsPlaceholder = "{regularTrainings}";
        private const string _virtualTrainingsPlaceholder = "{virtualTrainings}";
        private const string _hybridTrainingsPlaceholder = "{hybridTrainings}";
        #region ctor
        internal TrainingTitleLocationTypeSettings(int? totalTrainingsCount, int? virtualTrainingsCount, int? hybridTrainingsCount, Func<string, string> settingsReader, Func<string, string> localizationReader) : base(settingsReader)
        {
            if (virtualTrainingsCount != null)
            {
                _virtualTrainingsCount = virtualTrainingsCount.Value;
            }

            if (hybridTrainingsCount != null)
            {
                _hybridTrainingsCount = hybridTrainingsCount.Value;
            }

            if (totalTrainingsCount != null)
            {
                // Regular is what remains once virtual and hybrid, set above, are subtracted; e.g.
                // total 5, virtual 2 and hybrid 1 give 2. With a null total the regular count
                // stays 0.
                _regularTrainingsCount = totalTrainingsCount.Value - _virtualTrainingsCount - _hybridTrainingsCount;
            }

            _localizationReader = localizationReader;
        }


        internal TrainingTitleLocationTypeSettings(bool? isVirtualTraining, bool? isHybridTraining, Func<string, string> settingsReader, Func<string, string> localizationReader) : base(settingsReader)
        {
            // Virtual wins over hybrid: when both are true, only a virtual count of 1 is set; when
            // neither is true, or both are null, one regular training is counted.
            if (isVirtualTraining != null && isVirtualTraining.Value)
            {
                _virtualTrainingsCount = 1;
            }
            else if (isHybridTraining != null && isHybridTraining.Value)
            {
                _hybridTrainingsCount = 1;
            }
            else
            {
                _regularTrainingsCount = 1;
            }

            _localizationReader = localizationReader;
        }
        #endregion ctor
        /// <summary>
        /// Get formatted trainings location type summary string
        /// </summary>
        public string LocationType
        {
            get
            {
                var locationFormat = _settingReader("LearnerDesktop.UI.TrainingLocationType");
                var regularLocalized = _regularTrainingsCount > 0 ? _localizationReader("LearnerDesktop.ToggleControl.Text.Presence") : string.Empty;
                var virtualLocalized = _virtualTrainingsCount > 0 ? _localizationReader("LearnerDesktop.ToggleControl.Text.Virtual") : string.Empty;
                var hybridLocalized = _hybridTrainingsCount > 0 ? _localizationReader("LearnerDesktop.ToggleControl.Text.Hybrid") : string.Empty;
                // A separator is kept only when the parts on both sides have non-blank texts; the
                // hybrid separator is replaced with the single-slash " / " text.
                var separator = !string.IsNullOrWhiteSpace(regularLocalized) && !string.IsNullOrWhiteSpace(virtualLocalized) ? _separator : string.Empty;
                var separatorHybrid = ((!string.IsNullOrWhiteSpace(regularLocalized) || !string.IsNullOrWhiteSpace(virtualLocalized))
                                        && !string.IsNullOrWhiteSpace(hybridLocalized)) ? _separator : string.Empty;

                // For the format "{regularTrainings} / {virtualTrainings} // {hybridTrainings}"
                // with counts 2, 0 and 1, this yields the presence text, then " / ", then the
                // hybrid text.
                return locationFormat.Replace(_regularTrainingsPlaceholder, regularLocalized)
                                       .Replace(_separator, separator)
                                       .Replace(_virtualTrainingsPlaceholder, virtualLocalized)
                                       .Replace(_separatorHybrid, separatorHybrid)
                                       .Replace(_hybridTrainingsPlaceholder, hybridLocalized);
            }
        }
    }
}
