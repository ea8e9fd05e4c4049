namespace Veldabex.BizObjects.Tas
{
    public abstract partial class PrintRendering
    {
        public const string ATTR_ID = "id";
        public const string ATTR_CLASS = "class";
        public const string ATTR_STYLE = "style";

        /// <summary>
        /// The learner whose data is printed.
        /// </summary>
        public int UserId;

        protected Mandator GetMandator
        {
            get { return BOMandator.GetMandator(AppUser.MandantId); }
        }

        /// <summary>
        /// A resource text in the printed language (LanguageId), else in the user's.
        /// </summary>
        public string ResourceString(string key)
        {
            return LanguageId > 0 ? AppUser.Mandator.ResourceString(key, LanguageId) : AppUser.ResourceString(key);
        }

        /// <summary>
        /// A label's resource text followed by a colon, as before a value.
        /// </summary>
        public string ResourceStringWithSeparator(string key)
        {
            return ResourceString(key) + ":";
        }
    }
}
