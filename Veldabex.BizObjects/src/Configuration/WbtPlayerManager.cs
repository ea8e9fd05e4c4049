/*
 * Resolves which WBT player starts a theme and builds the start URL. GetStartCourseURL prefers a
 * viewer path taken from the theme's file and otherwise asks GetWbtPlayerForMandatorAndTheme. That
 * method first tries the theme's player id and then default players, each time looking at the
 * given mandator first and then the default mandator. GetFormattedPlayerStartOptions fills a
 * player's start option format with sizes.
 */
using System;
using System.Globalization;
using System.Linq;

using WELRODOR.Utils;
using Veldabex.Core.Configuration;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Configuration
{
    public class WbtPlayerManager
    {
        public static string GetStartCourseURL(Mandator mandator, Guid themeId, Uri requestUrl, string applicationPath, int current_user_id)
        {
            string themeUrl;

            // A viewer path found from the file skips the player lookup and LanguageId, but still
            // gets the ~ and %hostname% handling and the themeid parameter below.
            if (!BOTheme.TryGetThemeViewerPathFromFile(themeId, requestUrl, applicationPath, mandator, current_user_id, out themeUrl))
            {
                var player = GetWbtPlayerForMandatorAndTheme(mandator, current_user_id, themeId: themeId);
                if (player == null)
                {
                    throw new Exception($"Failed to find WBT player for mandator '{mandator.Name}' and theme {themeId}");
                }

                themeUrl = player.Url;
                // A LanguageId of 0 adds no parameter.
                if (player.LanguageId != 0)
                {
                    themeUrl = LinkBuilder.AddQueryParam(themeUrl, "LanguageId", player.LanguageId);
                }
            }
            // A leading ~ is dropped and the rest is joined to applicationPath.
            if (themeUrl.StartsWith("~"))
            {
                themeUrl = LinkBuilder.JoinPath(applicationPath, themeUrl.Substring(1));
            }

            // Replaced whichever branch produced the URL.
            themeUrl = themeUrl.Replace("%hostname%", requestUrl.Host);

            return LinkBuilder.AddQueryParam(themeUrl, "themeid", themeId);
        }

        public static WbtPlayer GetWbtPlayerForMandatorAndTheme(Mandator mandator, int current_user_id, Guid? themeId = null, string themePlayerId = null, bool useDefaultMandatorFallback = true)
        {
            // An explicit themePlayerId takes precedence; only without one is the theme row read,
            // and a missing player_id value leaves it null.
            if (themePlayerId == null && themeId != null)
            {
                var themeRow = BOTheme.SelectByID(themeId.Value, current_user_id);
                themePlayerId = DbUtil.GetColumnValue<string>(themeRow, "player_id", null);
            }

            if (themePlayerId != null)
            {
                var wbtPlayerForMandatorAndThemeId = mandator.WbtPlayers.SingleOrDefault(player => player.Id.Equals(themePlayerId, StringComparison.InvariantCultureIgnoreCase));
                if (wbtPlayerForMandatorAndThemeId != null)
                {
                    return wbtPlayerForMandatorAndThemeId;
                }

                // A player id unknown to the mandator is looked up in the default mandator only
                // when useDefaultMandatorFallback is set.
                if (useDefaultMandatorFallback)
                {
                    wbtPlayerForMandatorAndThemeId = BOMandator.DefaultMandator.WbtPlayers.SingleOrDefault(player => player.Id.Equals(themePlayerId, StringComparison.InvariantCultureIgnoreCase));
                    if (wbtPlayerForMandatorAndThemeId != null)
                    {
                        return wbtPlayerForMandatorAndThemeId;
                    }
                }
            }

            // Next come the mandator's default player, then the default mandator's; the result is
            // null when none is found. SingleOrDefault throws if several players match.
            var wbtPlayerForMandatorAndTheme = mandator.WbtPlayers.SingleOrDefault(player => player.IsDefault);
            if (wbtPlayerForMandatorAndTheme != null || !useDefaultMandatorFallback)
            {
                return wbtPlayerForMandatorAndTheme;
            }

            return BOMandator.DefaultMandator.WbtPlayers.SingleOrDefault(player => player.IsDefault);

        }

        public static string GetFormattedPlayerStartOptions(WbtPlayer player, int? themeWidth, int? themeHeight)
        {
            if (player == null)
            {
                throw new ArgumentNullException("player");
            }

            // Theme sizes are used only when both are given; e.g. width 800 with a null height
            // uses the player's Width and Height. Width fills {0} and height fills {1}, formatted
            // with the invariant culture.
            return themeWidth == null || themeHeight == null
                ? string.Format(CultureInfo.InvariantCulture, player.StartOptions, player.Width, player.Height)
                : string.Format(CultureInfo.InvariantCulture, player.StartOptions, themeWidth, themeHeight);

        }
    }
}
