namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// What a course package import found in its manifest: the file, its creation date, the
    /// import's message and, where the manifest failed its schema, the validation error.
    /// </summary>
    public class ThemeManifestInformation
    {
        public string ManifestFilePath { get; set; }

        public string CreationDate { get; set; }

        public string Information { get; set; }

        public string ValidationError { get; set; }
    }
}
