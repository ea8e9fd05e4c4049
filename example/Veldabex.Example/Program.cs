using System;
using System.Data;
using System.Linq;
using Veldabex.Application;
using Veldabex.BizObjects;
using Veldabex.BizObjects.User;

namespace Veldabex.Example
{
    /// <summary>
    /// What a host does with the business objects: the mandator and a user from the database, a new
    /// password against the mandator's rules, the FAQ, and the public holidays of a state.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var mandator = BOMandator.DefaultMandator;
            Console.WriteLine("Mandator: {0} ({1}), languages {2}", mandator.Name, mandator.Id, string.Join(", ", mandator.Languages));

            var user = AppUser.Get(mandator.Name + "\\ada");
            Console.WriteLine("User: {0}, logon {1}, id {2}", user.FullName, user.LogonName, user.UserId);

            var checker = new PasswordChecker(new PasswordSettings(mandator.GetSetting));
            foreach (var password in new[] { "summer", "Summer2026!" })
                Console.WriteLine("Password \"{0}\": {1}", password, checker.CheckPassword(user.UserId, password));

            Guid faqId = BOFAQEntries.Update(mandator.Id, user, null, null, user.LanguageId, "Where do I find my certificates?", "Under My learning, Certificates.");
            Console.WriteLine("FAQ entry saved: {0}", faqId);
            foreach (DataRow entry in BOFAQEntries.Select(mandator.Id, user).Rows)
                Console.WriteLine("  FAQ: {0}", entry["title"]);

            var holidays = BOHolidays.GermanPublicHolidays().GetHolidaysForDateRange(FederalState.Bavaria, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
            Console.WriteLine("Public holidays in Bavaria, 2026: {0}", holidays.Count);
            foreach (var holiday in holidays)
                Console.WriteLine("  {0:yyyy-MM-dd} {1}", holiday.Date, holiday.Holiday);
            return 0;
        }
    }
}
