/*
 * Checks how admin tool settings and web player configuration are read. Settings come from a
 * delegate over a dictionary. The tests change that dictionary after building the settings objects
 * and still see the new results, so settings are looked up at each call rather than cached at
 * construction. The last test writes a player list to a temporary XML file and reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core.Enums;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Wraps the dictionary in the key-to-value delegate the settings take. A missing key
        /// yields null, which the tests expect to lead to the default, and later edits to the
        /// dictionary show through it.
        /// </summary>
        private static Func<string, string> Settings(Dictionary<string, string> values)
        {
            return key => values.TryGetValue(key, out var value) ? value : null;
        }

        [Fact]
        public void SettingIsReadFromSpecificKeyThenFallbackKeyThenDefault()
        {
            var values = new Dictionary<string, string>();
            var authorization = new AdminToolSettings(Settings(values)).DefaultValues.ItemAuthorization;

            // With no keys the default Read applies. Then the all-item-types key overrides it, and
            // then the key for one item type wins over both, so the lookup order is specific key,
            // shared key, default.
            Assert.Equal(Right.Read, authorization.GetOrgUnitValue(ItemType.Test));

            values["AdminTool.DefaultValues.ItemAuthorization.OrgUnit.AllItemTypes"] = "Edit";
            Assert.Equal(Right.Edit, authorization.GetOrgUnitValue(ItemType.Test));

            // Numeric text is accepted too: "3" is expected to convert to Right.FullAccess. The
            // Module item type has no key of its own, so it still gets Edit from the shared key.
            values["AdminTool.DefaultValues.ItemAuthorization.OrgUnit.Test"] = "3";
            Assert.Equal(Right.FullAccess, authorization.GetOrgUnitValue(ItemType.Test));
            Assert.Equal(Right.Edit, authorization.GetOrgUnitValue(ItemType.Module));
        }

        [Fact]
        public void SettingThatDoesNotConvertThrows()
        {
            var values = new Dictionary<string, string> { ["AdminTool.DefaultValues.ItemAuthorization.Global.Test"] = "everything" };
            var authorization = new AdminToolSettings(Settings(values)).DefaultValues.ItemAuthorization;

            // A value that cannot convert to a Right makes this getter throw, unlike the typed
            // readers in the next test, which fall back.
            Assert.ThrowsAny<Exception>(() => authorization.GetGlobalValue(ItemType.Test));
        }

        [Fact]
        public void TypedReadersFallBackToTheirDefaults()
        {
            var values = new Dictionary<string, string> { ["AdminTool.DefaultValues.RatingReminderWeeks"] = "x" };
            var defaults = new AdminToolSettings(Settings(values)).DefaultValues;

            // The unconvertible "x" falls back to the default 2 rather than throwing.
            Assert.Equal(2, defaults.RatingReminderWeeks);
            Assert.Equal(new List<int> { 1, 2, 3, 4 }, defaults.StatusOverride2AlertSpanChoiceWeeks);

            // This list setting is read from the unprefixed key. The text is split on semicolons
            // with spaces dropped, so "2; 6" becomes 2 and 6.
            values["StatusOverride2AlertSpanChoiceWeeks"] = "2; 6";
            Assert.Equal(new List<int> { 2, 6 }, defaults.StatusOverride2AlertSpanChoiceWeeks);
        }

        [Fact]
        public void WbtPlayersAreReadFromXmlFile()
        {
            var file = Path.GetTempFileName();
            // The finally block deletes the temporary file even when an assertion fails.
            try
            {
                File.WriteAllText(file,
                    "<WbtWebPlayers><Players>" +
                    "<WbtPlayer id=\"html5\" url=\"~/player/start\" languageId=\"2\" isDefault=\"true\" startOptions=\"width={0},height={1}\" width=\"800\" height=\"600\" />" +
                    "<WbtPlayer id=\"legacy\" url=\"http://%hostname%/legacy\" />" +
                    "</Players></WbtWebPlayers>");
                var config = new WbtWebPlayerXmlConfigProvider(file, 0);

                // Players come back in file order. Only the first has isDefault, so Single finds
                // exactly it, and its languageId and height attributes are parsed to ints.
                Assert.Equal(new[] { "html5", "legacy" }, config.WbtPlayers.Select(p => p.Id));
                var player = config.WbtPlayers.Single(p => p.IsDefault);
                Assert.Equal("~/player/start", player.Url);
                Assert.Equal(2, player.LanguageId);
                Assert.Equal(600, player.Height);
                Assert.NotNull(config.AllWbtPlayers);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
