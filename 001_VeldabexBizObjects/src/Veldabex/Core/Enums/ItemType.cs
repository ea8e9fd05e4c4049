namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The kinds of learning items. The names are used in setting keys
    /// ("LearnerDesktop.UI.ItemInfoViews.WBT.Tabs.Details.Visible").
    /// </summary>
    public enum ItemType
    {
        Unknown = 0,
        Theme = 1,
        Test = 2,
        Training = 3,
        Module = 4,
        Document = 5,
        Link = 6,
        Video = 7,
        TrainingEvent = 8,
        EduOffer = 9,
        WBT = 10,
        DataExchange = 11,
        /// <summary>Key for a setting that applies to every item type.</summary>
        AllItemTypes = 98,
        /// <summary>Number of item types; stands for "no specific type" in setting keys.</summary>
        SI_ItemTypeCount = 99,
        Course = 150,
        CreditPoint = 151,
        Recertification = 152,
        DocumentAcknowledgement = 153,
        TCT = 154
    }
}
