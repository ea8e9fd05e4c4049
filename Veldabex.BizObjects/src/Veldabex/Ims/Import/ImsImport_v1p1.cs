using System.Xml.Linq;
using System.Xml.Serialization;
using Veldabex.Ims.ContentPackaging.V1P1;

namespace Veldabex.Ims.Import
{
    /// <summary>
    /// Reads an IMS content package manifest (content packaging 1.1, with IMS metadata 1.1 records or
    /// LOM 1.2 metadata); the schemas' older and alternative namespaces are read as the ones the
    /// bindings name.
    /// </summary>
    public class ImsImport_v1p1
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(manifestType));

        private static readonly string[][] Aliases =
        {
            new[] { ImsNamespaces.ContentPackaging, "http://www.imsproject.org/xsd/imscp_rootv1p1p2", "http://www.imsglobal.org/xsd/imscp_rootv1p1p2" },
            new[] { ImsNamespaces.Metadata1p1, "http://www.imsglobal.org/xsd/ims_md_rootv1p1" },
            new[] { ImsNamespaces.Metadata1p2, "http://www.imsglobal.org/xsd/imsmd_v1p2", "http://www.imsproject.org/xsd/imsmd_rootv1p2p1" },
        };

        public manifestType Import(string manifestPath)
        {
            using (var reader = Normalised(manifestPath).CreateReader())
            {
                return (manifestType)Serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// A metadata file that a manifest links: an IMS metadata 1.1 record (Metadata.V1P1.recordType)
        /// or LOM 1.2 metadata (Metadata.V1P2.lomType).
        /// </summary>
        public object ImportMetadata(string metadataPath)
        {
            var document = Normalised(metadataPath);
            var type = document.Root.Name == XName.Get("record", ImsNamespaces.Metadata1p1)
                ? typeof(Metadata.V1P1.recordType)
                : typeof(Metadata.V1P2.lomType);
            using (var reader = document.CreateReader())
            {
                return new XmlSerializer(type, new XmlRootAttribute(document.Root.Name.LocalName) { Namespace = document.Root.Name.NamespaceName }).Deserialize(reader);
            }
        }

        private static XDocument Normalised(string path)
        {
            var document = XDocument.Load(path);
            foreach (var element in document.Descendants())
            {
                foreach (var alias in Aliases)
                {
                    for (int i = 1; i < alias.Length; i++)
                    {
                        if (element.Name.NamespaceName == alias[i])
                            element.Name = XName.Get(element.Name.LocalName, alias[0]);
                    }
                }
            }
            return document;
        }
    }
}
