using System.Collections.Generic;
using Veldabex.Core.Enums;
using Veldabex.Web.ViewModel.DTO.React;

namespace Veldabex.Web.UI.ViewModel.DTO.React
{
    /// <summary>
    /// One tile of the learner desktop's React views, as it is sent to the page.
    /// </summary>
    public class TileData
    {
        public string itemId;
        public ItemType itemType;
        public string title;
        public string description;
        public string itemLink;
        public string hoverText;
        public string textButtonIcon;
        public string textButtonTooltip;
        public StatusBar status;
        public List<Pictogram> pictograms;
    }
}
