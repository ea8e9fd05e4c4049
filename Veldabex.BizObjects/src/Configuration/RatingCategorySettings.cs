using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Default for rating categories created in the admin tool.
    /// </summary>
    public class RatingCategorySettings : ConfigurationReader
    {

        public RatingCategorySettings(System.Func<string, string> settingReader) : base(settingReader)
        { }

        /// <summary>
        /// Find setting in appsettings. If setting contains 'false' or is empty it has no effec. If setting contains 'true', explicit exclusion is necessary.
        /// </summary>
        public bool ExcludeNewRatingCategoryFromRelatedItems => CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.RatingCategory.ExcludeFromItems"), false);
    }
}
