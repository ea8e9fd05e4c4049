namespace Veldabex.Web.ViewModel.DTO.React
{
    /// <summary>
    /// A small icon on a tile (its CSS class, a SpriteIconName), with a text and a tooltip.
    /// </summary>
    public class Pictogram
    {
        public string className;
        public string text;
        public string tooltipText;
    }
}
