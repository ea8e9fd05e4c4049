using System.Configuration;

namespace Veldabex.ConfigurationSections.Elements
{
    /// <summary>A content folder: its web address and its file path (local or UNC).</summary>
    public class PathElement : ConfigurationElement
    {
        [ConfigurationProperty("webFolder", IsRequired = true)]
        public string WebFolder { get { return (string)this["webFolder"]; } }

        [ConfigurationProperty("filePath", IsRequired = true)]
        public string FilePath { get { return (string)this["filePath"]; } }
    }
}
