/*
 * Runs a fixed console walk-through in one pass, printing each result as it goes. The mandator
 * read first supplies the name for the user lookup, the settings source for the password rules and
 * the id for the FAQ. The user's id and language then feed the password checks, the FAQ entry, the
 * test session and the HTML rendering, so the user lookup must come before them.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Veldabex.Application;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.BizObjects.User;

namespace Veldabex.Example
{
    /// <summary>
    /// What a host does with the business objects: the mandator and a user from the database, a new
    /// password against the mandator's rules, the FAQ, the public holidays of a state, and a test session
    /// of the user with its first question as HTML.
    /// </summary>
    public static class Program
    {
        /// <summary>The test of example.sql.</summary>
        private static readonly Guid TestId = new Guid("00000000-0000-0000-0000-00000000b001");

        public static int Main(string[] args)
        {
            var mandator = BOMandator.DefaultMandator;
            Console.WriteLine("Mandator: {0} ({1}), languages {2}", mandator.Name, mandator.Id, string.Join(", ", mandator.Languages));

            // The logon name is the mandator's name, a backslash, then "ada".
            var user = AppUser.Get(mandator.Name + "\\ada");
            Console.WriteLine("User: {0}, logon {1}, id {2}", user.FullName, user.LogonName, user.UserId);

            var checker = new PasswordChecker(new PasswordSettings(mandator.GetSetting));
            // The same checker runs on both passwords, so their printed results can be set side by
            // side.
            foreach (var password in new[] { "summer", "Summer2026!" })
                Console.WriteLine("Password \"{0}\": {1}", password, checker.CheckPassword(user.UserId, password));

            Guid faqId = BOFAQEntries.Update(mandator.Id, user, null, null, user.LanguageId, "Where do I find my certificates?", "Under My learning, Certificates.");
            Console.WriteLine("FAQ entry saved: {0}", faqId);
            foreach (DataRow entry in BOFAQEntries.Select(mandator.Id, user).Rows)
                Console.WriteLine("  FAQ: {0}", entry["title"]);

            // Both bounds are dates of 2026, so the query spans that whole calendar year.
            var holidays = BOHolidays.GermanPublicHolidays().GetHolidaysForDateRange(FederalState.Bavaria, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
            Console.WriteLine("Public holidays in Bavaria, 2026: {0}", holidays.Count);
            foreach (var holiday in holidays)
                Console.WriteLine("  {0:yyyy-MM-dd} {1}", holiday.Date, holiday.Holiday);

            // The new session context is cast to its preparing state for StartTest; if it is in
            // another state, the cast throws InvalidCastException.
            var player = new TestSessionContext(new DataLayerDb(), user.UserId, TestId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            ((TestSessionStatePreparing)player.State).StartTest();
            Console.WriteLine("Test \"{0}\": session {1} {2}, {3} question(s)", player.Test.Title, player.TestSession.Id, player.TestSession.State,
                player.TestSession.GetQuestionCount());
            var languages = new LanguagePrefs();
            languages.AddPreferredLanguage(user.LanguageId);
            var html = new StringWriter();
            HtmlRendering.RenderToWriter(player.TestSession.CurrentPart.CurrentQuestion.Question, languages, new RenderOptions(), html, "q1", user);
            // Writing the StringWriter prints its ToString, which is all the HTML rendered into
            // it.
            Console.WriteLine(html);
            // Reaching this line yields 0; an exception in an earlier step ends the program before
            // it.
            return 0;
        }
    }
}
