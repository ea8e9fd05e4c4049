using System.Configuration;

namespace Veldabex.ConfigurationSections.Elements
{
    /// <summary>An element holding one whole number: &lt;Name value="20" /&gt;.</summary>
    public class IntegerElement : ConfigurationElement
    {
        [ConfigurationProperty("value", IsRequired = true)]
        public int Integer { get { return (int)this["value"]; } }
    }
}
