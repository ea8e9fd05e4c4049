using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Veldabex.Ims.ContentPackaging.Welrodor;

namespace Veldabex.Ims.Import
{
    /// <summary>
    /// Reads a manifest of the 1.0 package kind (schema ims_contentv1p0.xdr, or no namespace): its
    /// elements are read by their names alone.
    /// </summary>
    public class ImsImport_v1p0_Welrodor
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(manifestType));

        public manifestType Import(string manifestPath)
        {
            var document = XDocument.Load(manifestPath);
            foreach (var element in document.Descendants())
            {
                element.Name = element.Name.LocalName;
                element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            }
            using (var reader = document.CreateReader())
            {
                return (manifestType)Serializer.Deserialize(reader);
            }
        }
    }
}
