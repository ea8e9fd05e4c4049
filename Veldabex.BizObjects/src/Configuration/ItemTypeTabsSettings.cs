/*
 * Decides whether one tab of the item info view is shown for one item type, reading a per-type,
 * per-tab Visible setting on each access.
 */
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class ItemTypeTabsSettings : ConfigurationReader
    {
        public enum Tabs
        {
            All,
            Details,
            Certification,
            Dependencies,
            ItemPrerequisites,
            LearningRecommendation
        }

        private Tabs _tab;
        private ItemType _type = ItemType.SI_ItemTypeCount;

        internal ItemTypeTabsSettings(ItemType type, Tabs tab, System.Func<string, string> settingReader) : base(settingReader)
        {
            _tab = tab;
            _type = type;
        }

        public bool Visible
        {
            get
            {
                bool visible;
                var settingsKey = string.Format("LearnerDesktop.UI.ItemInfoViews.{0}.Tabs.{1}.Visible", _type.ToString(), _tab.ToString());
                // A missing, null or non-boolean value makes TryParse fail, so the tab is shown
                // unless the setting parses as false (case-insensitive, e.g. "False").
                if (!bool.TryParse(_settingReader(settingsKey), out visible)) { visible = true; }
                return visible;
            }
        }
    }
}
