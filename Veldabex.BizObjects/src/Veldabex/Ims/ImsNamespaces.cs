namespace Veldabex.Ims
{
    /// <summary>
    /// The XML namespaces of the IMS content-packaging and metadata schemas that the manifest
    /// bindings read; a manifest's older or alternative namespaces are read as these.
    /// </summary>
    public static class ImsNamespaces
    {
        public const string ContentPackaging = "http://www.imsglobal.org/xsd/imscp_v1p1";
        public const string Metadata1p1 = "http://www.imsproject.org/xsd/ims_md_rootv1p1";
        public const string Metadata1p2 = "http://www.imsglobal.org/xsd/imsmd_rootv1p2p1";
        public const string AdlContentPackaging = "http://www.adlnet.org/xsd/adlcp_rootv1p2";
        public const string InsV1 = "http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1";
        public const string InsV2 = "http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v2";
        public const string InsV3 = "https://www.viwis.de/xsd/ins_v3";
    }
}
