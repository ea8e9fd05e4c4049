/*
 * Saves one agenda day entry through stored procedures, or deletes it when it is marked removed.
 * Every column value goes through P, which prefixes "@" and turns null into DBNull. The
 * procedure's first result cell is written back to the entry as its id.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;
using Columns = Veldabex.Web.Model.AdminTool.ContentManagement.TrainingEventModel.TrainingEventAgendaEntry.Columns;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The entries of the training agenda days (tblTrainingAgendaDayEntries).
    /// </summary>
    public static class BOTrainingAgendaDayEntry
    {
        /// <summary>
        /// Saves the entry to its day (new: gives it its id); an entry marked removed is deleted.
        /// </summary>
        public static void Save(TrainingEventModel.TrainingEventAgendaEntry entry, int user_id)
        {
            // A removed entry is never saved. When it has no id it was never stored, so there is
            // nothing to delete and the method simply returns.
            if (entry.Removed)
            {
                if (entry.Id.HasValue)
                    DbUtil.ExecuteProcedure("sp_DeleteTrainingAgendaDayEntry", new SqlParameter("@id", entry.Id.Value), new SqlParameter("@user_id", user_id));
                return;
            }

            // The column names from Columns become the parameter names, and the user id's name
            // gets its "@" the same way. Type is sent as its enum name, not its number.
            DataTable result = DbUtil.SelectTable("sp_SaveTrainingAgendaDayEntry",
                P(Columns.Id, entry.Id), P(Columns.AgendaId, entry.AgendaId), P(Columns.OrderId, entry.OrderId), P(Columns.Duration, entry.Duration),
                P(Columns.Type, entry.Type.ToString()), P(Columns.TopicId, entry.TopicId), P(Columns.Topic, entry.Topic), P(Columns.ContentId, entry.ContentId),
                P(Columns.Content, entry.Content), P(Columns.Competence, entry.Competence), P(Columns.Target, entry.Target), P(Columns.Method, entry.Method),
                P(Columns.Media, entry.Media), P(Columns.IsScoreable, entry.IsScorable), P(Columns.StartTime, entry.StartTime), P("user_id", user_id));
            // The first cell of the first result row is read as the entry's id, so a new entry
            // carries its id afterwards.
            entry.Id = CommonHelper.GetGuid(result.Rows[0][0]);
        }

        private static SqlParameter P(string column, object value)
        {
            // ADO.NET treats a parameter whose Value is null as not supplied, so null is passed as
            // DBNull.Value to send SQL NULL instead.
            return new SqlParameter("@" + column, value ?? DBNull.Value);
        }
    }
}
