namespace Veldabex.Web.ViewModel
{
    /// <summary>
    /// A lock icon telling why an item is blocked for the learner, with a link to the info tab
    /// that explains it.
    /// </summary>
    public class BlockedIcon
    {
        public string ToolTip { get; set; }

        public string CssClass { get; set; }

        public string NavigationUrl { get; set; }
    }
}
