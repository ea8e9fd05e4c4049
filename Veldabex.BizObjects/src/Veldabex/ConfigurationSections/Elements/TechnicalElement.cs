using System.Configuration;

namespace Veldabex.ConfigurationSections.Elements
{
    /// <summary>Technical settings of the VeldabexConfiguration section.</summary>
    public class TechnicalElement : ConfigurationElement
    {
        /// <summary>Minutes a session lives without requests.</summary>
        [ConfigurationProperty("SessionTimeout", IsRequired = true)]
        public IntegerElement SessionTimeout { get { return (IntegerElement)this["SessionTimeout"]; } }

        /// <summary>Days the page-view log is kept.</summary>
        [ConfigurationProperty("PageViewsKeepDays", IsRequired = true)]
        public IntegerElement PageViewsKeepDays { get { return (IntegerElement)this["PageViewsKeepDays"]; } }
    }
}
