using System.Configuration;

namespace Veldabex.ConfigurationSections.Elements
{
    /// <summary>Where the content folders are, on the web and on disk; a folder not given has empty paths.</summary>
    public class ContentFoldersElement : ConfigurationElement
    {
        [ConfigurationProperty("Library")]
        public PathElement Library { get { return (PathElement)this["Library"]; } }

        [ConfigurationProperty("Documents")]
        public PathElement Documents { get { return (PathElement)this["Documents"]; } }

        [ConfigurationProperty("Themes")]
        public PathElement Themes { get { return (PathElement)this["Themes"]; } }
    }
}
