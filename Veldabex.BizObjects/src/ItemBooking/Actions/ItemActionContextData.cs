using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    /// <summary>
    /// The item data an item booking mail shows.
    /// </summary>
    public class ItemActionContextData
    {
        public string Title { get; set; }

        public string TitleForLearners { get; set; }

        public string Tag { get; set; }

        public ItemType ItemType { get; set; }
    }
}
