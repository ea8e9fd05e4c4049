/*
 * Exercises the business objects' communication helpers: test-system URLs and credentials built
 * from mandator settings, certificate sort selection, the PDF wrapper without a licence, template
 * mail generation and delivery, data-exchange link HTML, localised text lookup and forum
 * placeholder filling. Mandator settings are passed in as dictionaries through TestData.Mandator,
 * and TestsystemMandator layers overrides on a base set. The mail tests generate addressed mails
 * with StandardRecipientGenerator and send them through Mailer into a pickup directory. Deliver
 * and Header then read back the header block of the written file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core.DTO;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// Builds a mandator with the test-system base URLs and page templates. Entries in extra
        /// are copied over the base set afterwards, so a key in both takes the extra value, and a
        /// null extra adds nothing.
        /// </summary>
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
            // The run URL puts the user into the page template and appends the test id as a
            // further query parameter, giving ...user=ada&test=T-7.
            Assert.Equal("https://lms.example/tas/run.aspx?user=ada&test=T-7", BOTestsystem.GetAusfuehrungURL("ada", "T-7", mandator, "lms.example"));
            Assert.Equal("https://lms.example/tas/result.aspx?user=ada", BOTestsystem.GetErgebnisURL("ada", mandator, "lms.example"));
            // The ...Test variants take the TestTestsystemUrl base, hence the /tas-test path.
            Assert.Equal("https://lms.example/tas-test/run.aspx?user=ada&test=T-7", BOTestsystem.GetAusfuehrungURLTest("ada", "T-7", mandator, "lms.example"));
            Assert.Equal("https://lms.example/tas-test/admin.aspx?user=ada", BOTestsystem.GetAdministrationURLTest("ada", mandator, "lms.example"));
        }

        [Fact]
        public void TestsystemCredentialsAreTheConfiguredUserElseTheDefaultCredentials()
        {
            // With no user setting configured, the default network credentials instance itself is
            // returned; Assert.Same checks this by reference.
            Assert.Same(CredentialCache.DefaultNetworkCredentials, BOTestsystem.GetCredentials(TestsystemMandator()));

            // Once user, password and domain are set, a credential carrying exactly those three
            // values comes back.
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

        /// <summary>
        /// Rows fix the mapping from a column caption and direction to a sort value. An unknown
        /// caption falls back to the name column with the given direction, and a null caption
        /// yields NameAsc even for desc. Uppercase DESC on the modifier column yields ascending, so
        /// the direction match is case-sensitive.
        /// </summary>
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
            // Without a licence the wrapper reports itself unavailable, holds no document and
            // hands out no file id.
            var pdf = new AbcPdf();

            Assert.False(pdf.Available);
            Assert.Null(pdf.PdfDoc);
            Assert.Null(pdf.GetFileId(TestData.User(TestData.Mandator()), "report.pdf"));
        }

        /// <summary>
        /// Folder that the tests read mail files from after Mailer.Send.
        /// </summary>
        private const string PickupDirectory = "/tmp/veldabex-tests-mail";

        /// <summary>
        /// Affected user for the mail tests. Its address also appears in the template's CC list,
        /// which lets the tests check that it is not repeated.
        /// </summary>
        private static readonly UserBasicDetails Ada = new UserBasicDetails
        {
            FirstName = "Ada",
            LastName = "Lovelace",
            BusinessEmail = "ada@acme.invalid",
            LanguageId = 1031
        };

        /// <summary>
        /// Sends to the affected user as To and to the notification addresses as CC. The address
        /// list mixes a case-only duplicate, the affected user's own address, separators with and
        /// without spaces and an entry that is not an address, so generation has to parse,
        /// de-duplicate and filter it.
        /// </summary>
        private static MailTemplate NotificationTemplate()
        {
            return new MailTemplate
            {
                CodeKey = "AdminTool.Test.Notification",
                Activated = true,
                SupportsRecipientAssignment = true,
                IsMessageForAffectedUser = true,
                AffectedUserReceive = MailRecipientType.To,
                NotificationMailAddressesReceive = MailRecipientType.CC,
                NotificationMailAddresses = "boss@acme.invalid; BOSS@acme.invalid;ada@acme.invalid; hr@acme.invalid; no address"
            };
        }

        /// <summary>
        /// Sends the mail to the configured pickup directory and returns the mail's file.
        /// </summary>
        private static string[] Deliver(Mandator mandator, AddressedMail mail)
        {
            // Creates the folder if needed and leaves an existing one as it is.
            Directory.CreateDirectory(PickupDirectory);
            // A fresh GUID in the subject tells this mail's file apart from any other file in the
            // shared folder. Single fails if no file or more than one file matches.
            string subject = "Notification " + Guid.NewGuid();
            Assert.True(Mailer.Send(mandator, mail, subject, "<p>Hello</p>"));
            string file = Directory.GetFiles(PickupDirectory).Single(f => File.ReadAllText(f).Contains(subject));
            string[] lines = File.ReadAllLines(file);
            // The file is removed once read, so later calls cannot match it.
            File.Delete(file);
            return lines;
        }

        private static string[] Header(string[] lines, string name)
        {
            // TakeWhile stops at the first empty line, which ends the header block, so body text
            // is never taken for a header. The name match ignores case.
            var line = lines.TakeWhile(l => l.Length > 0).FirstOrDefault(l => l.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase));
            return line == null ? new string[0] : line.Substring(name.Length + 2).Split(',').Select(a => a.Trim().ToLowerInvariant()).ToArray();
        }

        [Fact]
        public void TemplateMailGoesOnceToEachRecipientThroughThePickupDirectory()
        {
            var mandator = TestData.Mandator();
            var generator = new StandardRecipientGenerator(NotificationTemplate(), "AdminTool.Test.Notification", key => mandator.ResourceString(key),
                mandator, new MailAddress("lms@acme.invalid"), affectedUserDetails: Ada);

            // All recipients share one mail, so exactly one addressed mail is expected.
            var mail = Assert.Single(generator.GenerateAddressedMails());
            var lines = Deliver(mandator, mail);

            Assert.Equal(new[] { "lms@acme.invalid" }, Header(lines, "From"));
            Assert.Equal(new[] { "ada@acme.invalid" }, Header(lines, "To"));
            // Of the five CC entries only two remain. BOSS@ duplicates boss@ when case is ignored,
            // ada@ is already the To recipient, and "no address" is not an address. The order is
            // not fixed, hence the sort.
            Assert.Equal(new[] { "boss@acme.invalid", "hr@acme.invalid" }, Header(lines, "Cc").OrderBy(a => a));
            // The lookup uses an upper-case address, so the recipient details match addresses
            // regardless of case.
            Assert.Equal("Ada", mail.RecipientDetails["ADA@acme.invalid"].FirstName);
        }

        [Fact]
        public void SoleRecipientMailGoesToTheAffectedUserOnly()
        {
            var mandator = TestData.Mandator();
            // The constructor gets an affected user without a valid address; the sole-recipient
            // call then replaces it with Ada.
            var generator = new StandardRecipientGenerator(NotificationTemplate(), "AdminTool.Test.Notification", key => mandator.ResourceString(key),
                mandator, new MailAddress("lms@acme.invalid"), affectedUserDetails: new UserBasicDetails { BusinessEmail = "nobody" });
            generator.SetAffectedUserAsSoleMailRecipient(Ada);

            var lines = Deliver(mandator, Assert.Single(generator.GenerateAddressedMails()));

            // As the sole recipient, Ada is the only To address, no CC header is written, and the
            // notification user list comes back empty.
            Assert.Equal(new[] { "ada@acme.invalid" }, Header(lines, "To"));
            Assert.Empty(Header(lines, "Cc"));
            Assert.Equal(string.Empty, generator.GetNotificationUserList());
        }

        [Fact]
        public void MailWithoutRecipientsIsNotSent()
        {
            var mandator = TestData.Mandator();
            var template = NotificationTemplate();
            // With CC switched off and an affected user without a valid address, nobody is left to
            // receive the mail.
            template.NotificationMailAddressesReceive = MailRecipientType.Nothing;
            var generator = new StandardRecipientGenerator(template, "AdminTool.Test.Notification", key => mandator.ResourceString(key),
                mandator, new MailAddress("lms@acme.invalid"), affectedUserDetails: new UserBasicDetails { BusinessEmail = "no address" });

            // Having no recipients yields no addressed mail at all, not a mail with empty headers.
            Assert.Empty(generator.GenerateAddressedMails());
        }

        [Fact]
        public void DataExchangeLinksPointToTheAreaAndPostingOnTheDesktop()
        {
            Guid area = Guid.NewGuid(), entry = Guid.NewGuid(), mandator = Guid.NewGuid();

            // The link text is HTML-encoded (R&D becomes R&amp;D) while the href keeps its
            // ampersands raw. Only the internal area link carries Mode=List.
            Assert.Equal($"<a href=\"https://lms.example/Desktop.aspx?id={area}&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id={mandator}&Mode=List\">R&amp;D</a>",
                BODataExchangeAreas.BuildAreaLink(area, mandator, "https://lms.example", "R&D"));
            Assert.Equal($"<a href=\"https://ext.example/Desktop.aspx?id={area}&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id={mandator}\">R&amp;D</a>",
                BODataExchangeAreas.BuildAreaLinkForExternalUrl(area, mandator, "https://ext.example", "R&D"));
            // Entry links put fileId ahead of the area id and have no Mode parameter, whether
            // internal or external.
            Assert.Equal($"<a href=\"https://lms.example/Desktop.aspx?fileId={entry}&id={area}&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id={mandator}\">Plan</a>",
                BODataExchangeAreas.BuildEntryLink(entry, area, mandator, "https://lms.example", "Plan"));
            Assert.Equal($"<a href=\"https://ext.example/Desktop.aspx?fileId={entry}&id={area}&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id={mandator}\">Plan</a>",
                BODataExchangeAreas.BuildEntryLinkExternal(entry, area, mandator, "https://ext.example", "Plan"));
        }

        [Fact]
        public void DataExchangeExternalLinksAreEmptyWithoutAnExternalUrl()
        {
            // An empty or null external base URL gives an empty string instead of a link.
            Assert.Equal(string.Empty, BODataExchangeAreas.BuildAreaLinkForExternalUrl(Guid.NewGuid(), Guid.NewGuid(), "", "Area"));
            Assert.Equal(string.Empty, BODataExchangeAreas.BuildEntryLinkExternal(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), null, "Plan"));
        }

        [Fact]
        public void LocalisedTextIsTheDesiredLanguageThenTheFallbackThenAnyText()
        {
            // Keys are language ids, and 1036 holds an empty text.
            var texts = new Dictionary<int, string> { [1036] = "", [1031] = "Hallo", [1033] = "Hello" };

            Assert.Equal("Hallo", BOMessages.GetLocalisedString(texts, 1031, 1033).Value);
            // 1040 is missing, so the fallback 1033 supplies Hello.
            Assert.Equal("Hello", BOMessages.GetLocalisedString(texts, 1040, 1033).Value);
            // An empty text in the desired language is still returned as the match, with no step
            // to the fallback.
            Assert.Equal("", BOMessages.GetLocalisedString(texts, 1036, 1033).Value);
            // Neither 1040 nor 1034 exists, so any non-empty text is taken. The empty 1036 entry
            // is skipped and Hallo comes back.
            Assert.Equal("Hallo", BOMessages.GetLocalisedString(texts, 1040, 1034).Value);
        }

        [Fact]
        public void LocalisedTextFailsWithoutAMatchingOrAnyText()
        {
            // An empty or null dictionary gives a failure rather than an exception.
            Assert.True(BOMessages.GetLocalisedString(new Dictionary<int, string>(), 1031).Failure);
            Assert.True(BOMessages.GetLocalisedString(null, 1031).Failure);
            // Passing false as the last argument turns off the any-text step, so with neither 1031
            // nor 1036 present the lookup fails, although Hello exists.
            Assert.True(BOMessages.GetLocalisedString(new Dictionary<int, string> { [1033] = "Hello" }, 1031, 1036, false).Failure);
            // An empty text cannot serve as the any-text result, so this lookup fails.
            Assert.True(BOMessages.GetLocalisedString(new Dictionary<int, string> { [1033] = "" }, 1031).Failure);
        }

        [Fact]
        public void ForumMailTextGetsTheContextsPlaceholdersWhateverTheirCase()
        {
            var mandator = TestData.Mandator();
            var context = new ForumContext(new AffectedUser(7, "ada", "Lovelace", "Ada", 1031, "ada@acme.invalid", mandator.Id),
                new ExecutingUser("Bob Byte", "555", "bob@acme.invalid", mandator.Id), new ForumData("<a>Forum</a>", string.Empty),
                new EntryData("<a>Entry</a>", string.Empty, "Text", "01.02.2026"), DateTime.Now, mandator.Id);
            // The combiner fills placeholders from the forum context through the forum mail
            // factory.
            var combiner = new MessagePlaceholderCombiner<ForumContext>(context, new ForumMailFactory(), new TrainingTests.FixedExecutingUser(TestData.User(mandator)));

            // Placeholder names match regardless of case, so {LASTNAME} is filled just like
            // {firstname}. HTML values are inserted unencoded, and an unknown placeholder stays in
            // the text unchanged.
            Assert.Equal("Hi Ada Lovelace, Bob Byte (555) wrote <a>Entry</a> in <a>Forum</a> on 01.02.2026: Text {unknown}",
                combiner.Combine("Hi {firstname} {LASTNAME}, {author} ({authorphone}) wrote {entrylink} in {forumlink} on {entrydate}: {entrytext} {unknown}", 1031));
        }
    }
}
