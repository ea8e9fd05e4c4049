/*
 * Gathers the CSS class names used when rendering test results; none is const or readonly, so any
 * value can be reassigned at runtime.
 */
namespace Veldabex.BizObjects.Tas
{
    public class ResultStyles
    {
        public static string HeadlineCSS = "ResultHeadLine";
        public static string PageColumnCSS = "ResultPageColumn";
        public static string UserDataCSS = "ResultUserData";
        public static string ContentDataTableCSS = "ResultContentDataTable";
        public static string UserDataTableCSS = "ResultUserDataTable";
        public static string ContentCSS = "ResultContent";
        public static string TestNameCSS = "ResultTestNameColumn";
        /// <summary>
        /// Unlike its neighbours this field is per instance, so it is read through a ResultStyles
        /// object.
        /// </summary>
        public string TopicGroupColumCSS = "ResultTopicNameColumn";
        public static string TopicColumnCSS = "ResultTopicColumn";
        public static string ColumnCSS = "ResultColumn";
        /// <summary>
        /// Same value as UserDataCSS.
        /// </summary>
        public static string ResultsCSS = "ResultUserData";
        public static string TestResultHeaderCSS = "TestResultHeader";
    }
}
