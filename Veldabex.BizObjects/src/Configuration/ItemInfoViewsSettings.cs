/*
 * Entry point for item info view settings: each ItemTypeTabs call builds a new tab settings object
 * for one item type and tab, sharing this reader.
 */
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class ItemInfoViewsSettings : ConfigurationReader
    {
        internal ItemInfoViewsSettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        public ItemTypeTabsSettings ItemTypeTabs(ItemType type, ItemTypeTabsSettings.Tabs tab) => new ItemTypeTabsSettings(type, tab, _settingReader);
    }
}
