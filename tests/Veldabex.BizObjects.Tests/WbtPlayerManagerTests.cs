/*
 * Tests player and theme selection. WbtPlayerManager picks a web player for a mandator and theme
 * from the configured list, and formats the player's start options with a theme size. BOTheme
 * resolves a viewer file on disk to a URL. PlayerConfig supplies two players. CreateMandator
 * builds a Mandator from in-memory tables whose WbtPlayers setting may limit the mandator to some
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core.Configuration;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class WbtPlayerManagerTests
    {
        private class PlayerConfig : IWbtWebPlayerConfig
        {
            public AllWbtPlayers AllWbtPlayers { get; } = new AllWbtPlayers();

            /// <summary>
            /// html5 is the default, with size placeholders and its own 800x600 size; legacy has a
            /// hostname token and language 2.
            /// </summary>
            public List<WbtPlayer> WbtPlayers { get; } = new List<WbtPlayer>
            {
                new WbtPlayer { Id = "html5", Url = "~/player/start", IsDefault = true, StartOptions = "width={0},height={1}", Width = 800, Height = 600 },
                new WbtPlayer { Id = "legacy", Url = "http://%hostname%/legacy", LanguageId = 2, StartOptions = "resizable=yes" }
            };
        }

        /// <summary>
        /// Builds the tables the Mandator constructor reads: one mandator row named "acme",
        /// language 1, a WbtPlayers setting row and no resources.
        /// </summary>
        private static Mandator CreateMandator(string wbtPlayersSetting)
        {
            var mandators = new DataTable();
            foreach (var column in new[] { "id", "name", "root_ou_id", "notassigned_ou_id" })
                mandators.Columns.Add(column, column == "name" ? typeof(string) : typeof(Guid));
            mandators.Rows.Add(Guid.NewGuid(), "acme", Guid.NewGuid(), Guid.NewGuid());
            var languages = new DataTable();
            languages.Columns.Add("language_id", typeof(int));
            languages.Rows.Add(1);
            var settings = new DataTable();
            settings.Columns.Add("codekey", typeof(string));
            settings.Columns.Add("value", typeof(string));
            settings.Rows.Add("WbtPlayers", wbtPlayersSetting);
            var resources = new DataTable();
            resources.Columns.Add("language_id", typeof(int));
            resources.Columns.Add("codekey", typeof(string));
            resources.Columns.Add("text", typeof(string));
            return new Mandator(mandators.Rows[0], languages, settings, resources, null, new PlayerConfig());
        }

        [Fact]
        public void ThemePlayerOfTheMandatorIsChosenIgnoringCase()
        {
            // The theme's player id is matched case-insensitively, so "LEGACY" finds "legacy".
            var player = WbtPlayerManager.GetWbtPlayerForMandatorAndTheme(CreateMandator(null), 1, themePlayerId: "LEGACY");

            Assert.Equal("legacy", player.Id);
        }

        [Fact]
        public void DefaultPlayerIsChosenWithoutThemePlayer()
        {
            var mandator = CreateMandator(null);

            Assert.Equal("html5", WbtPlayerManager.GetWbtPlayerForMandatorAndTheme(mandator, 1).Id);
            // An unknown theme player falls back to the default player even with the fallback flag
            // off, provided the mandator has no player setting.
            Assert.Equal("html5", WbtPlayerManager.GetWbtPlayerForMandatorAndTheme(mandator, 1, themePlayerId: "flash", useDefaultMandatorFallback: false).Id);
        }

        [Fact]
        public void WithoutDefaultMandatorFallbackNoPlayerOutsideTheMandatorsOwn()
        {
            // The setting "legacy" limits the mandator's player list to that single player.
            var mandator = CreateMandator("legacy");

            Assert.Equal("legacy", Assert.Single(mandator.WbtPlayers).Id);
            // html5 exists in the configuration but not in this mandator's list, so with the
            // fallback off the result is null.
            Assert.Null(WbtPlayerManager.GetWbtPlayerForMandatorAndTheme(mandator, 1, themePlayerId: "html5", useDefaultMandatorFallback: false));
            Assert.Equal("legacy", WbtPlayerManager.GetWbtPlayerForMandatorAndTheme(mandator, 1, themePlayerId: "legacy", useDefaultMandatorFallback: false).Id);
        }

        [Fact]
        public void StartOptionsTakeTheThemeSizeOnlyWhenBothAreGiven()
        {
            var player = new PlayerConfig().WbtPlayers[0];

            // Both theme sizes given: they fill the {0} and {1} placeholders.
            Assert.Equal("width=1024,height=768", WbtPlayerManager.GetFormattedPlayerStartOptions(player, 1024, 768));
            // With either size missing, the player's own Width and Height are used instead.
            Assert.Equal("width=800,height=600", WbtPlayerManager.GetFormattedPlayerStartOptions(player, 1024, null));
            Assert.Equal("width=800,height=600", WbtPlayerManager.GetFormattedPlayerStartOptions(player, null, null));
            Assert.Throws<ArgumentNullException>(() => WbtPlayerManager.GetFormattedPlayerStartOptions(null, 1, 1));
        }

        [Fact]
        public void ThemeWithItsOwnViewerFileGetsItsAddress()
        {
            // Unique temp root, removed in the finally block even when an assertion fails.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var request = new Uri("https://lms.example.org/app/default.aspx");
            try
            {
                var folder = Path.Combine(root, "m1", "sales", "intro course");
                Directory.CreateDirectory(folder);
                string url;

                // The theme folder exists but holds no viewer file, so the result is false and url
                // is null.
                Assert.False(BOTheme.TryGetViewerPath(root, "/themes/", "m1", "sales\\intro course", request, "/app", out url));
                Assert.Null(url);
                Assert.False(BOTheme.TryGetViewerPath(root, "/themes/", "m1", "missing", request, "/app", out url));

                File.WriteAllText(Path.Combine(folder, "viewer.htm"), "<html></html>");
                // A backslash in the theme path becomes a slash, and the space is escaped as %20.
                Assert.True(BOTheme.TryGetViewerPath(root, "/themes/", "m1", "sales\\intro course", request, "/app", out url));
                Assert.Equal("/themes/m1/sales/intro%20course/viewer.htm", url);

                File.WriteAllText(Path.Combine(folder, "viewer.html"), "<html></html>");
                // With both files present, viewer.html is chosen, and "~" is replaced by the
                // application path "/app".
                Assert.True(BOTheme.TryGetViewerPath(root, "~/content/themes", "m1", "sales/intro course", request, "/app", out url));
                Assert.Equal("/app/content/themes/m1/sales/intro%20course/viewer.html", url);
                // A protocol-relative base takes the scheme of the request URI, here https.
                Assert.True(BOTheme.TryGetViewerPath(root, "//cdn.example.org/themes/", "m1", "sales/intro course", request, "/app", out url));
                Assert.Equal("https://cdn.example.org/themes/m1/sales/intro%20course/viewer.html", url);
                // The %hostname% token is kept unchanged in the resulting URL.
                Assert.True(BOTheme.TryGetViewerPath(root, "http://%hostname%/themes/", "m1", "sales/intro course", request, "/app", out url));
                Assert.Equal("http://%hostname%/themes/m1/sales/intro%20course/viewer.html", url);
            }
            finally
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }
    }
}
