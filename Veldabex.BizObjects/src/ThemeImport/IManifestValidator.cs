namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Checks a manifest (or a metadata file it links) against the schemas it names.
    /// </summary>
    public interface IManifestValidator
    {
        /// <summary>The outcome of the check, with every schema error as a message.</summary>
        OperationResult ValidateManifest(string manifestPath);

        /// <summary>Whether the file could be checked and passed.</summary>
        bool DoValidate(string manifestPath);
    }
}
