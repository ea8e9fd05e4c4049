namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The tabs of an item's info page.
    /// </summary>
    public class ItemInfoTab
    {
        /// <summary>
        /// The names of the tabs, as the "tabname" query parameter selects them.
        /// </summary>
        public static class TabNames
        {
            public const string TestInfo = "TestInfo";
            public const string Conditions = "Conditions";
            public const string Recommendations = "Recommendations";
        }
    }
}
