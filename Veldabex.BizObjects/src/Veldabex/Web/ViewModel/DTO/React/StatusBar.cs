using Veldabex.Web.ViewModel.DTO.React.Enums;

namespace Veldabex.Web.ViewModel.DTO.React
{
    /// <summary>
    /// A tile's status bar: its level and the text shown with it.
    /// </summary>
    public class StatusBar
    {
        public StatusLevel status;
        public string text;
    }
}
