/*
 * Holds each query-string parameter name as one string constant, so writers and readers of a
 * parameter share one spelling.
 */
namespace Veldabex.BizObjects
{
    /// <summary>
    /// The names of the query-string parameters that the application's pages read.
    /// </summary>
    public static class UrlParams
    {
        /// <summary>
        /// Spellings mix cases; const values are copied into calling assemblies, which see a change
        /// only when rebuilt.
        /// </summary>
        public const string MandatorId = "mandator_id";
        public const string Room = "Room";
        public const string SubRoom = "SubRoom";
        public const string Menu = "Menu";
        public const string Mode = "Mode";
        public const string Id = "id";
        public const string Item = "item_id";
        public const string ItemType = "itemtype";
        public const string Module = "module_id";
        public const string EduOffer = "eduOffer_id";
        public const string TopicArea = "topicArea_id";
        public const string AutoStart = "AutoStart";
        public const string ShowItems = "ShowItems";
        public const string NoBack = "NoBack";
    }
}
