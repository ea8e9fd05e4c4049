/*
 * Tests importing theme packages: telling manifest kinds apart, parsing a V1P1 and a V1P0 manifest
 * for title and metadata, filling a ThemeModel, stopping when linked metadata fails an XML schema,
 * and converting durations to a stored string and back to minutes. Each test instance creates its
 * own temporary folder in the constructor, the tests write manifests and schemas into it, and
 * Dispose deletes it with everything inside. The translator passed to every reader returns its key
 * unchanged, so the message texts the tests compare are the resource keys themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Veldabex.BizObjects.ThemeImport;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class ThemeImportTests : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder name unique; xUnit creates a new instance for each test, so
        /// every test gets a folder of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "veldabex-package-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A V1P1 manifest with inline metadata: an English and a German title, a German-only
        /// description, a version, a contribution with a date, a learning time of PT1H30M, 2 credit
        /// points and one organization with one lesson item.
        /// </summary>
        internal const string LomManifest = @"<?xml version=""1.0"" encoding=""utf-8""?>
<manifest identifier=""MANIFEST-1"" xmlns=""http://www.imsproject.org/xsd/imscp_rootv1p1p2"" xmlns:imsmd=""http://www.imsglobal.org/xsd/imsmd_rootv1p2p1""
    xmlns:adlcp=""http://www.adlnet.org/xsd/adlcp_rootv1p2"" xmlns:ins=""http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1"">
  <metadata>
    <schema>ADL SCORM</schema>
    <imsmd:lom>
      <imsmd:general>
        <imsmd:title><imsmd:langstring xml:lang=""en"">Fire safety</imsmd:langstring><imsmd:langstring xml:lang=""de"">Brandschutz</imsmd:langstring></imsmd:title>
        <imsmd:description><imsmd:langstring xml:lang=""de"">Verhalten im Brandfall</imsmd:langstring></imsmd:description>
      </imsmd:general>
      <imsmd:lifecycle>
        <imsmd:version><imsmd:langstring xml:lang=""x-none"">2.1</imsmd:langstring></imsmd:version>
        <imsmd:contribute><imsmd:centity><imsmd:vcard>BEGIN:VCARD FN:Ada END:VCARD</imsmd:vcard></imsmd:centity><imsmd:date><imsmd:datetime>2024-03-05</imsmd:datetime></imsmd:date></imsmd:contribute>
      </imsmd:lifecycle>
      <imsmd:educational><imsmd:typicallearningtime><imsmd:datetime>PT1H30M</imsmd:datetime></imsmd:typicallearningtime></imsmd:educational>
    </imsmd:lom>
    <ins:creditpoints>2</ins:creditpoints>
  </metadata>
  <organizations default=""ORG-1"">
    <organization identifier=""ORG-1""><title>Fire safety</title>
      <item identifier=""ITEM-1"" identifierref=""RES-1""><title>Lesson 1</title><adlcp:masteryscore>80</adlcp:masteryscore></item>
    </organization>
  </organizations>
  <resources><resource identifier=""RES-1"" type=""webcontent"" adlcp:scormtype=""sco"" href=""lesson1/index.html"" /></resources>
</manifest>";

        public ThemeImportTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive, so schema subfolders and written files go with it.
            Directory.Delete(_folder, true);
        }

        private string Write(string name, string content)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        private ThemeManifestV1P1 Manifest(string path, string schemaFolder = null)
        {
            // Without a schema folder the validator has nothing to check against, which the
            // OK_NoValidation information below shows.
            return new ThemeManifestV1P1(new ImsManifestValidator(schemaFolder), path,
                new LangStringParser("de", CultureInfo.GetCultureInfo("de-DE"), "unknown"), key => key, new Dictionary<string, string>());
        }

        [Fact]
        public void ManifestIsReadForItsVersionTitleMetadataAndDuration()
        {
            string path = Write("imsmanifest.xml", LomManifest);
            Assert.Equal(BOThemeManifest.ManifestType.V1P1, BOThemeManifest.GetManifestType(path));

            var manifest = Manifest(path);
            Assert.True(manifest.Parse().Successful);
            Assert.Equal("MANIFEST-1", manifest.Identifier);
            // The parser's language is "de", so the German title is chosen over the English one.
            Assert.Equal("Brandschutz", manifest.Title);
            Assert.Equal("Verhalten im Brandfall", manifest.Description);
            Assert.Equal("2.1", manifest.WbtVersion);
            Assert.Equal("2024-03-05", manifest.CreateDate);
            // PT1H30M is 1 hour and 30 minutes, i.e. 90 minutes.
            Assert.Equal(90, manifest.LearningDuration);
            Assert.Equal(2, manifest.CreditPoints);
            Assert.Equal("ThemaImportManifestInfoV1P1OK_NoValidation", manifest.ManifestInformation);

            var model = new ThemeModel();
            Assert.True(manifest.PopulateModel(model).Successful);
            Assert.Equal("MANIFEST-1", model.ManifestId);
            Assert.Equal(90, model.EducationTime);
            Assert.Equal(path, model.ManifestInformation.ManifestFilePath);
        }

        [Fact]
        public void ManifestKindsAreToldApart()
        {
            // A manifest that names ims_validate.xsd as its schema location is classed as
            // V1P0_VIWIS, and an unrelated root element as NONE.
            Assert.Equal(BOThemeManifest.ManifestType.V1P0_VIWIS, BOThemeManifest.GetManifestType(Write("v1p0.xml",
                @"<manifest xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""ims_validate.xsd"" identifier=""OLD-1"" />")));
            Assert.Equal(BOThemeManifest.ManifestType.NONE, BOThemeManifest.GetManifestType(Write("other.xml", @"<package xmlns=""urn:other"" />")));

            var old = new ThemeManifestV1P0(Write("v1p0b.xml", @"<manifest xmlns=""x-schema:ims_contentv1p0.xdr"" identifier=""OLD-1""><metadata><record><general>
                <title><langstring xml:lang=""de"">Alt</langstring></title><author>Ada</author><version>1.0</version></general></record></metadata></manifest>"),
                new LangStringParser("de", CultureInfo.GetCultureInfo("de-DE"), "unknown"), key => key);
            Assert.True(old.Parse().Successful);
            Assert.Equal("Alt", old.Title);
            Assert.Equal("Ada", old.Author);
            Assert.Equal("1.0", old.SaveVersion);
            // The manifest has no description, so its value comes back as this key.
            Assert.Equal("ThemaImportUnknownEntry", old.Description);
        }

        [Fact]
        public void LinkedMetadataThatFailsItsSchemaStopsTheImport()
        {
            var schemas = Path.Combine(_folder, "schemas");
            Directory.CreateDirectory(schemas);
            // The schema allows a lom element only with a single general element inside.
            File.WriteAllText(Path.Combine(schemas, "lom.xsd"), @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.imsglobal.org/xsd/imsmd_rootv1p2p1"" elementFormDefault=""qualified"">
  <xs:element name=""lom""><xs:complexType><xs:sequence><xs:element name=""general"" type=""xs:string"" /></xs:sequence></xs:complexType></xs:element>
</xs:schema>");
            // Holds technical where general is required, so it fails the schema.
            Write("meta.xml", @"<lom xmlns=""http://www.imsglobal.org/xsd/imsmd_rootv1p2p1""><technical>none</technical></lom>");
            // The metadata is linked by location instead of given inline, so validation has to
            // follow the link to meta.xml.
            string path = Write("imsmanifest.xml", @"<manifest identifier=""M"" xmlns=""http://www.imsglobal.org/xsd/imscp_v1p1"" xmlns:adlcp=""http://www.adlnet.org/xsd/adlcp_rootv1p2"">
  <metadata><adlcp:location>meta.xml</adlcp:location></metadata><organizations /><resources /></manifest>");

            var manifest = Manifest(path, schemas);
            Assert.False(manifest.Parse().Successful);
            Assert.Equal("ThemaImportManifestInfoV1P1Bad", manifest.ManifestInformation);
            // The validation error names the element that broke the schema.
            Assert.Contains("technical", manifest.ValidationError);
        }

        /// <summary>
        /// Each row converts a duration to its stored form and the stored form back to minutes;
        /// "02:15" gives 135 minutes, and an empty duration gives the all-nines value, which
        /// converts back to null.
        /// </summary>
        [Theory]
        [InlineData("PT1H30M", "00000000013000000", 90.0)]
        [InlineData("02:15", "00000000021500000", 135.0)]
        [InlineData("", "99999999999999999", null)]
        public void DurationsAreConvertedBothWays(string duration, string stored, double? minutes)
        {
            Assert.Equal(stored, BOThemeManifest.GetDurationValue(duration));
            Assert.Equal(minutes, BOThemeManifest.GetTotalMinutesFromMetadataDuration(stored));
        }
    }
}
