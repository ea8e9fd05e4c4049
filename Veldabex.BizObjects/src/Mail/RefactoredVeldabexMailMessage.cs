/*
 * Gathers the e-mail addresses of a training's chosen recipient groups and returns them either as
 * one ", "-joined string or as rows appended to a DataTable. Both public overloads delegate to
 * GetAddresses. It reads ids from the training row and queries trainers, trainer bosses, hotels,
 * the location and the user's responsibles through business objects or stored procedures. It then
 * filters and deduplicates the addresses. Each flag switches one source on; with all flags false
 * the result is empty: an empty string, or a table with no new rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The addresses that get copies of the mails about a user on a training: by choice the
    /// training's trainers, their superiors, its organizer, its notification addresses, its hotels,
    /// its location and the user's responsible persons (the managers of the user's units).
    /// </summary>
    public static class RefactoredVeldabexMailMessage
    {
        /// <summary>
        /// The chosen addresses, each once, separated by ", ".
        /// </summary>
        public static string GetNotificationMailAddresses(Mandator mandator, DataRow training, int userId, bool trainers, bool trainerBosses,
            bool organizer, bool trainingNotificationAddresses, bool hotels, bool trainingLocation, bool userResponsibles)
        {
            // With no addresses string.Join gives an empty string; "a@x" and "b@y" give "a@x,
            // b@y".
            return string.Join(", ", GetAddresses(mandator, training, userId, trainers, trainerBosses, organizer, trainingNotificationAddresses, hotels, trainingLocation, userResponsibles));
        }

        /// <summary>
        /// The chosen addresses added to a table of addresses (column email); the table is made where
        /// none is given.
        /// </summary>
        public static void GetNotificationMailAddresses(Mandator mandator, DataRow training, int userId, DataTable mailAddresses, out DataTable result,
            bool trainers, bool trainerBosses, bool organizer, bool trainingNotificationAddresses, bool hotels, bool trainingLocation, bool userResponsibles)
        {
            // A given table is appended to, so its existing rows stay and are not compared with
            // the new ones; Rows.Add fills the table's first column with each address.
            result = mailAddresses;
            if (result == null)
            {
                result = new DataTable();
                result.Columns.Add("email", typeof(string));
            }
            foreach (string address in GetAddresses(mandator, training, userId, trainers, trainerBosses, organizer, trainingNotificationAddresses, hotels, trainingLocation, userResponsibles))
            {
                result.Rows.Add(address);
            }
        }

        private static List<string> GetAddresses(Mandator mandator, DataRow training, int userId, bool trainers, bool trainerBosses,
            bool organizer, bool trainingNotificationAddresses, bool hotels, bool trainingLocation, bool userResponsibles)
        {
            // A column the row lacks reads as null instead of throwing. This lets rows from
            // different queries carry the training id as either "id" or "training_id".
            Func<string, object> value = column => training.Table.Columns.Contains(column) ? training[column] : null;
            // "id" is used whenever the row has that column; "training_id" is read only when "id"
            // is absent.
            Guid trainingId = CommonHelper.GetGuid(value("id") ?? value("training_id"));
            var addresses = new List<string>();
            if (trainers)
                addresses.AddRange(Emails(BOTrainers.SelectForTraining(trainingId, null, null)));
            if (trainerBosses)
                addresses.AddRange(Emails(Query("sp_GetTrainerBossesOfTraining", new SqlParameter("@training_id", trainingId))));
            // The organizer's address is looked up only when organizer_id holds a Guid.
            if (organizer && CommonHelper.GetGuidNullable(value("organizer_id")).HasValue)
                addresses.Add(mandator.GetOrganizerEmail(CommonHelper.GetGuid(value("organizer_id"))));
            // Splits on ';' or ','; "a@x; b@y" gives "a@x" and " b@y", which is trimmed in the
            // final filter.
            if (trainingNotificationAddresses)
                addresses.AddRange((value("notificationMailAddresses") as string ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (hotels)
                addresses.AddRange(Emails(BOHotels.GetHotelsForTrainingEvent(trainingId)));
            if (trainingLocation && CommonHelper.GetGuidNullable(value("trainingLocation_id")).HasValue)
            {
                DataRow location = BOTrainingLocations.GetTrainingLocation(CommonHelper.GetGuid(value("trainingLocation_id")));
                // A location without an email column adds no address.
                if (location != null && location.Table.Columns.Contains("email"))
                    addresses.Add(location["email"] as string);
            }
            if (userResponsibles)
                addresses.AddRange(Emails(Query("sp_GetUserResponsibles", new SqlParameter("@user_id", userId))));
            // Entries that are blank or lack "@" are dropped, the rest are trimmed, and duplicates
            // are removed ignoring case. "A@x", " a@x " and "none" end up as one address.
            return addresses.Where(a => !string.IsNullOrWhiteSpace(a) && a.Contains("@")).Select(a => a.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static IEnumerable<string> Emails(DataTable table)
        {
            // A null table, or one without an email column, adds nothing instead of throwing.
            if (table == null || !table.Columns.Contains("email"))
                return Enumerable.Empty<string>();
            // Null or DBNull email cells become null through "as" and are removed by the filter in
            // GetAddresses.
            return table.AsEnumerable().Select(row => row["email"] as string);
        }

        private static DataTable Query(string procedure, SqlParameter parameter)
        {
            // Each query opens and disposes its own DbAccess and returns the first result table,
            // or null when the procedure returns none.
            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows(procedure, new List<SqlParameter> { parameter });
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }
    }
}
