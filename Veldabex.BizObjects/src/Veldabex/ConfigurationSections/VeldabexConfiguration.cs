using System.Configuration;
using Veldabex.ConfigurationSections.Elements;

namespace Veldabex.ConfigurationSections
{
    /// <summary>
    /// The host's configuration section "VeldabexConfiguration":
    /// <code>
    /// &lt;section name="VeldabexConfiguration" type="Veldabex.ConfigurationSections.VeldabexConfiguration, Veldabex.BizObjects" /&gt;
    /// &lt;VeldabexConfiguration&gt;
    ///   &lt;Technical&gt;
    ///     &lt;SessionTimeout value="20" /&gt;
    ///     &lt;PageViewsKeepDays value="90" /&gt;
    ///   &lt;/Technical&gt;
    ///   &lt;ContentFolders&gt;
    ///     &lt;Library webFolder="/library/" filePath="D:\content\library\" /&gt;
    ///     &lt;Documents webFolder="/documents/" filePath="D:\content\documents\" /&gt;
    ///     &lt;Themes webFolder="/themes/" filePath="D:\content\themes\" /&gt;
    ///   &lt;/ContentFolders&gt;
    /// &lt;/VeldabexConfiguration&gt;
    /// </code>
    /// </summary>
    public class VeldabexConfiguration : ConfigurationSection
    {
        public const string SectionName = "VeldabexConfiguration";

        private static readonly ConfigurationProperty technical =
            new ConfigurationProperty("Technical", typeof(TechnicalElement), null, ConfigurationPropertyOptions.None);
        private static readonly ConfigurationProperty contentFolders =
            new ConfigurationProperty("ContentFolders", typeof(ContentFoldersElement), null, ConfigurationPropertyOptions.None);
        private static readonly ConfigurationPropertyCollection properties =
            new ConfigurationPropertyCollection { technical, contentFolders };

        protected override ConfigurationPropertyCollection Properties { get { return properties; } }

        /// <summary>The section of the running application's configuration file, null when it has none.</summary>
        public static VeldabexConfiguration Current
        {
            get { return ConfigurationManager.GetSection(SectionName) as VeldabexConfiguration; }
        }

        /// <summary>The Technical element; null when the file has no such element.</summary>
        public static TechnicalElement Technical { get { return Element<TechnicalElement>(technical); } }

        /// <summary>The ContentFolders element; null when the file has no such element.</summary>
        public static ContentFoldersElement ContentFolders { get { return Element<ContentFoldersElement>(contentFolders); } }

        private static T Element<T>(ConfigurationProperty property) where T : ConfigurationElement
        {
            var section = Current;
            var element = section == null ? null : (T)section[property];
            return element != null && element.ElementInformation.IsPresent ? element : null;
        }
    }
}
