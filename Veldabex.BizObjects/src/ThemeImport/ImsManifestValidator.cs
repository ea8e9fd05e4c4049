/*
 * Validates an XML manifest against every .xsd file under one folder tree, and records each schema
 * error with its line number in an OperationResult. DoValidate turns that into a yes or no, and
 * answers no when the folder holds no schemas.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Checks manifests against the XML schemas (*.xsd) in a folder and its subfolders.
    /// </summary>
    public class ImsManifestValidator : IManifestValidator
    {
        private readonly string _schemaParentPath;

        public ImsManifestValidator(string schemaParentPath)
        {
            _schemaParentPath = schemaParentPath;
        }

        public OperationResult ValidateManifest(string manifestPath)
        {
            var result = new OperationResult();
            try
            {
                // Both resolvers are null and DTDs are ignored, so a DOCTYPE is skipped rather
                // than failing the read, and no referenced file is fetched through a resolver.
                var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                settings.Schemas.XmlResolver = null;
                // A null namespace registers each schema under its own target namespace.
                foreach (var schema in Schemas())
                    settings.Schemas.Add(null, schema);
                settings.ValidationEventHandler += (sender, e) =>
                {
                    // Warnings are dropped, and only errors make the result false.
                    if (e.Severity == XmlSeverityType.Error)
                        result.AddError(string.Format("line {0}: {1}", e.Exception.LineNumber, e.Message));
                };
                using (var reader = XmlReader.Create(manifestPath, settings))
                {
                    // The loop only drives the validating reader, and the content is thrown away.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (Exception e) when (e is XmlException || e is XmlSchemaException || e is IOException)
            {
                return result.AddException(e);
            }
            // Successful is still null when no error came in, and only then is it set to true.
            return result.Successful == false ? result : result.Success();
        }

        /// <summary>Whether the folder has schemas and the manifest passes them.</summary>
        public bool DoValidate(string manifestPath)
        {
            // With no schemas, elements get only warnings and no errors, so ValidateManifest alone
            // would pass; the count check makes that case false.
            return Schemas().Length > 0 && ValidateManifest(manifestPath).Successful == true;
        }

        private string[] Schemas()
        {
            // A null, empty or missing folder gives an empty array. The folder is scanned again on
            // each call.
            return string.IsNullOrEmpty(_schemaParentPath) || !Directory.Exists(_schemaParentPath)
                ? new string[0]
                : Directory.GetFiles(_schemaParentPath, "*.xsd", SearchOption.AllDirectories);
        }
    }
}
