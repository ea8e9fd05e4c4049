/*
 * Builds Mandator and AppUser objects for tests from in-memory DataTables shaped like the rows a
 * database query would return, so they can be made without a database. Mandator fills four tables
 * (the mandator row, two language ids, settings and resources) and passes them to the Mandator
 * constructor. User builds one user row tied to the given mandator's Id and passes it on with the
 * functions and organisation units.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.Core.Configuration;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Mandators and users built from the tables the database would return.
    /// </summary>
    internal static class TestData
    {
        public static Mandator Mandator(Dictionary<string, string> settings = null, Dictionary<string, string> resources = null,
            string name = "acme", Mandator defaultMandator = null, IWbtWebPlayerConfig players = null)
        {
            // The id columns are typed Guid and name is string; every id is freshly generated, so
            // two calls yield mandators with different ids.
            var mandators = new DataTable();
            foreach (var column in new[] { "id", "name", "root_ou_id", "notassigned_ou_id" })
                mandators.Columns.Add(column, column == "name" ? typeof(string) : typeof(Guid));
            var mandatorRow = mandators.Rows.Add(Guid.NewGuid(), name, Guid.NewGuid(), Guid.NewGuid());

            var languages = new DataTable();
            languages.Columns.Add("language_id", typeof(int));
            // Both 1031 and 1033 are offered as languages, but the resources below are filed under
            // 1031 only.
            languages.Rows.Add(1031);
            languages.Rows.Add(1033);

            var settingRows = new DataTable();
            settingRows.Columns.Add("codekey");
            settingRows.Columns.Add("value");
            // A null settings or resources argument gives a table with its columns but no rows.
            foreach (var setting in settings ?? new Dictionary<string, string>())
                settingRows.Rows.Add(setting.Key, setting.Value);

            var resourceRows = new DataTable();
            resourceRows.Columns.Add("language_id", typeof(int));
            resourceRows.Columns.Add("codekey");
            resourceRows.Columns.Add("text");
            foreach (var resource in resources ?? new Dictionary<string, string>())
                resourceRows.Rows.Add(1031, resource.Key, resource.Value);

            return new Mandator(mandatorRow, languages, settingRows, resourceRows, defaultMandator, players);
        }

        public static AppUser User(Mandator mandator, Gender gender = Gender.Female, params Function[] functions)
        {
            // An empty organisation unit array is passed, so the user belongs to no unit.
            return User(mandator, new Guid[0], gender, functions);
        }

        public static AppUser User(Mandator mandator, Guid[] organisationUnits, Gender gender = Gender.Female, params Function[] functions)
        {
            var users = new DataTable();
            users.Columns.Add("user_id", typeof(int));
            users.Columns.Add("mandator_id", typeof(Guid));
            foreach (var column in new[] { "language_id", "login", "firstname", "lastname", "title", "gender", "status" })
                users.Columns.Add(column);
            // Every user gets id 7 and language 1031; gender is stored as its numeric value in
            // text, so a gender whose value is 1 becomes "1", and status is "0".
            var row = users.Rows.Add(7, mandator.Id, "1031", "ada", "Ada", "Lovelace", "Dr.", ((int)gender).ToString(), "0");
            return new AppUser(row, mandator, functions, organisationUnits);
        }
    }
}
