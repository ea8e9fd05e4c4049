/*
 * Supplies print settings for training participant lists: whether event dates include their time
 * part, and which columns are listed.
 */
using System.Collections.Generic;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    public class TrainingParticipantListPrintSettings : ConfigurationReader
    {
        internal TrainingParticipantListPrintSettings(System.Func<string, string> settingsReader) : base(settingsReader)
        { }

        public bool PrintTimePartOfTrainingEventDate()
        {
            var specifcValue = new DynamicConfigurationValue
            {
                Key = "AdminTool.Inhalt.TrainingParticipantList.PrintTimePartOfTrainingEventDate"
            };

            // The same value object serves as both the specific and the fallback value, so only
            // one key is involved; false is the default.
            return new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specifcValue,
                FallbackValue = specifcValue,
                DefaultValue = false
            }.Value;
        }

        public List<string> ParticipantColumnList()
        {
            return CommonHelper.GetSettingStringList("AdminTool.Content.Training.Participants.ColumnList", _settingReader);
        }
    }
}
