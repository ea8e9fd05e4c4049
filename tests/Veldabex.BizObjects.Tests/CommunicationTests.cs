using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class CommunicationTests
    {
        private static Mandator TestsystemMandator(Dictionary<string, string> extra = null)
        {
            var settings = new Dictionary<string, string>
            {
                ["TestsystemUrl"] = "https://{0}/tas",
                ["TestTestsystemUrl"] = "https://{0}/tas-test",
                ["TestsystemUrlInternal"] = "http://127.0.0.1:8080/tas",
                ["TestsystemWiederholungsliste"] = "repeat.aspx?user={0}",
                ["TestsystemTestausfuehrung"] = "run.aspx?user={0}",
                ["TestsystemTestergebnis"] = "result.aspx?user={0}",
                ["TestsystemAdministration"] = "admin.aspx?user={0}"
            };
            foreach (var pair in extra ?? new Dictionary<string, string>())
                settings[pair.Key] = pair.Value;
            return TestData.Mandator(settings);
        }

        [Fact]
        public void TestsystemUrlsJoinBaseUrlAndPageTemplateForTheUser()
        {
            var mandator = TestsystemMandator();

            Assert.Equal("http://127.0.0.1:8080/tas/repeat.aspx?user=ada", BOTestsystem.GetWiederholungslisteURL("ada", mandator, "lms.example"));
            Assert.Equal("https://lms.example/tas/run.aspx?user=ada&test=T-7", BOTestsystem.GetAusfuehrungURL("ada", "T-7", mandator, "lms.example"));
            Assert.Equal("https://lms.example/tas/result.aspx?user=ada", BOTestsystem.GetErgebnisURL("ada", mandator, "lms.example"));
            Assert.Equal("https://lms.example/tas-test/run.aspx?user=ada&test=T-7", BOTestsystem.GetAusfuehrungURLTest("ada", "T-7", mandator, "lms.example"));
            Assert.Equal("https://lms.example/tas-test/admin.aspx?user=ada", BOTestsystem.GetAdministrationURLTest("ada", mandator, "lms.example"));
        }

        [Fact]
        public void TestsystemCredentialsAreTheConfiguredUserElseTheDefaultCredentials()
        {
            Assert.Same(CredentialCache.DefaultNetworkCredentials, BOTestsystem.GetCredentials(TestsystemMandator()));

            var credentials = BOTestsystem.GetCredentials(TestsystemMandator(new Dictionary<string, string>
            {
                ["TestsystemCredentialsUser"] = "tasuser",
                ["TestsystemCredentialsPassword"] = "secret",
                ["TestsystemCredentialsDomain"] = "corp"
            }));
            Assert.Equal("tasuser", credentials.UserName);
            Assert.Equal("secret", credentials.Password);
            Assert.Equal("corp", credentials.Domain);
        }

        [Theory]
        [InlineData(":capCertificateName", "asc", BOCertificates.SortSpec.NameAsc)]
        [InlineData(":capCertificateName", "desc", BOCertificates.SortSpec.NameDesc)]
        [InlineData(":AdminTool.General.Caption.Type", "desc", BOCertificates.SortSpec.TypeDesc)]
        [InlineData(":AdminTool.General.CreatorName", "asc", BOCertificates.SortSpec.CreatedByAsc)]
        [InlineData(":AdminTool.General.ModifierName", "desc", BOCertificates.SortSpec.ModifierNameDESC)]
        [InlineData(":AdminTool.General.ModifierName", "DESC", BOCertificates.SortSpec.ModifierNameASC)]
        [InlineData(":unknown", "desc", BOCertificates.SortSpec.NameDesc)]
        [InlineData(null, "desc", BOCertificates.SortSpec.NameAsc)]
        public void CertificateSortSpecFollowsCaptionAndDirection(string caption, string direction, BOCertificates.SortSpec expected)
        {
            Assert.Equal(expected, BOCertificates.DetermineSortSpec(caption, direction));
        }

        [Fact]
        public void AbcPdfWithoutLicenceReportsNoPdf()
        {
            var pdf = new AbcPdf();

            Assert.False(pdf.Available);
            Assert.Null(pdf.PdfDoc);
            Assert.Null(pdf.GetFileId(TestData.User(TestData.Mandator()), "report.pdf"));
        }
    }
}
