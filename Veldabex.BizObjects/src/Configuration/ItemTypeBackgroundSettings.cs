/*
 * Reads the configured background path for one item type, building the setting key from the enum
 * member's name on each Path access.
 */
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class ItemTypeBackgroundSettings : ConfigurationReader
    {
        private ItemType _type = ItemType.SI_ItemTypeCount;

        internal ItemTypeBackgroundSettings(ItemType type, System.Func<string, string> settingReader) : base(settingReader)
        {
            _type = type;
        }

        public string Path
        {
            get
            {
                // For a type whose name is X the key is LearnerDesktop.UI.ItemTypeBackground.X;
                // whatever the reader returns is passed through unchanged.
                var settingsKey = string.Format("LearnerDesktop.UI.ItemTypeBackground.{0}", _type.ToString());
                return _settingReader(settingsKey);
            }
        }
    }
}
