/*
 * Stores, loads and deletes text blocks per mandator and language, keyed by a TextType name,
 * through stored procedures, and fills user placeholders into such texts. SaveText replaces the
 * caller's current path with the %PATH% token before saving, and GetText turns the token back into
 * the path it is given, so stored texts do not depend on where the application runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Net;

using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public class BOText
    {
        public enum TextType
        {
            InfoText,
            HomePageGreeting,
            HomePageShortText,
            OverviewShortText,
            OverviewTextFull,
            EducationCatalogText
        }

        /// <summary>
        /// Ersetzt alle möglichen Platzhalter im als Paramter angegebene Text
        /// </summary>
        /// <param name="text"></param>
        /// <param name="user"></param>
       public static string ReplaceUserPlaceholders(string text, AppUser user, bool highlightName = false)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Gender text comes from a resource key ending in the UserSex name; Undefined
                // gives an empty string.
                var gender = user.UserSex == Gender.Undefined ? string.Empty : user.ResourceString($"LearnerDesktop.User.Gender.{user.UserSex}");
                if (highlightName)
                {
                    // In highlight mode each value is HTML-encoded and wrapped in strong tags; the
                    // plain branch inserts values unencoded. {firstname} is filled from Surname.
                    text = text.Replace("{fullname}", "<strong>" + WebUtility.HtmlEncode(user.FullName) + "</strong>");
                    text = text.Replace("{firstname}", "<strong>" + WebUtility.HtmlEncode(user.Surname) + "</strong>");
                    text = text.Replace("{lastname}", "<strong>" + WebUtility.HtmlEncode(user.Lastname) + "</strong>");
                    text = text.Replace("{title}", "<strong>" + WebUtility.HtmlEncode(user.Title) + "</strong>");
                    text = text.Replace("{gender}", "<strong>" + WebUtility.HtmlEncode(gender) + "</strong>");
                } else
                {
                    // Replace is case-sensitive, so a placeholder spelled differently is left as
                    // is; a null value removes the placeholder.
                    text = text.Replace("{fullname}", user.FullName);
                    text = text.Replace("{firstname}", user.Surname);
                    text = text.Replace("{lastname}", user.Lastname);
                    text = text.Replace("{title}", user.Title);
                    text = text.Replace("{gender}", gender);
                }
            }
            return text;
        }

        public static void SaveText(TextType codekey, Guid mandator_id, int language_id, string text, string currentPath, bool addNewLine = false)
        {
            DbAccess obj = new DbAccess();

            List<SqlParameter> dbParams = new List<SqlParameter>();
            // The enum member's name, e.g. "InfoText", is the stored key, so renaming a member
            // changes which stored text it addresses.
            dbParams.Add(new SqlParameter("@codekey", codekey.ToString()));
            dbParams.Add(new SqlParameter("@mandator_id", mandator_id));
            dbParams.Add(new SqlParameter("@language_id", language_id));
            if (addNewLine)
            {
                // Sent only when requested; otherwise the parameter is left out.
                dbParams.Add(new SqlParameter("@addNewLine", 1));
            }

            // text must not be null and currentPath must be neither null nor empty, since
            // string.Replace rejects those; e.g. with currentPath "/portal" the text
            // "/portal/img/a.png" is saved as "%PATH%/img/a.png".
            text = EscapePath(text, currentPath);
            dbParams.Add(new SqlParameter("@text", text));


            try
            {
                obj.Execute("sp_CreateText", dbParams);
            }
            finally
            {
                obj.CloseConnection();
            }
        }

        /// <summary>
        /// Gibt den entsprechenden Text des Objekts zurück
        /// </summary>
        /// <param name="codekey"></param>
        /// <param name="mandator_id"></param>
        /// <param name="language_id"></param>
        /// <param name="currentPath"></param>
        /// <returns></returns>
        public static string GetText(TextType codekey, Guid mandator_id, int language_id, string currentPath)
        {
            DbAccess obj = new DbAccess();

            List<SqlParameter> dbParams = new List<SqlParameter>();
            dbParams.Add(new SqlParameter("@codekey", codekey.ToString()));
            dbParams.Add(new SqlParameter("@mandator_id", mandator_id));
            dbParams.Add(new SqlParameter("@language_id", language_id));

            try
            {
                string text = string.Empty;
                DataSet dsNews = obj.GetDataSetRows("sp_GetText", dbParams);
                if (dsNews != null && dsNews.Tables.Count > 0 && dsNews.Tables[0].Rows.Count > 0)
                {
                    // The procedure is run a second time here, and the text column of its first
                    // row is taken.
                    text = obj.GetDataSetRows("sp_GetText", dbParams).Tables[0].Rows[0]["text"].ToString();
                }
                else return string.Empty;

                return DeEscapePath(text, currentPath);
            }
            catch
            {
                // Any failure, including a missing text column, yields an empty string, the same
                // as when no row exists.
                return string.Empty;
            }
            finally
            {
                obj.CloseConnection();
            }
        }
        public static void DeleteTextPhysical(TextType codekey, Guid mandator_id, int language_id)
        {
            DbAccess obj = new DbAccess();

            List<SqlParameter> dbParams = new List<SqlParameter>();
            dbParams.Add(new SqlParameter("@codekey", codekey.ToString()));
            dbParams.Add(new SqlParameter("@mandator_id", mandator_id));
            dbParams.Add(new SqlParameter("@language_id", language_id));

            try
            {
                obj.Execute("sp_DeleteTextPhysical", dbParams);
            }
            finally
            {
                obj.CloseConnection();
            }
        }

        public static string DeEscapePath(string text, string currentPath)
        {
            if (text != null)
            {
                // A null currentPath removes the token instead of replacing it.
                text = text.Replace("%PATH%", currentPath);
            }
            return text;
        }

        public static string EscapePath(string text, string currentPath)
        {
            // Every occurrence is replaced, so text that already contains a literal %PATH% cannot
            // be told apart from an escaped path on load.
            return text.Replace(currentPath, "%PATH%");
        }
    }
}
