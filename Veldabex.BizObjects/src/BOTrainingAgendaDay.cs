using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The agenda days of training events (tblTrainingAgendaDays): one a calendar day of the
    /// event, by its order, with its start time and whether it takes place.
    /// </summary>
    public static class BOTrainingAgendaDay
    {
        /// <summary>
        /// The stored agenda days of the training event, by order.
        /// </summary>
        public static List<TrainingEventModel.TrainingEventAgendaDay> SelectDays(Guid training_id)
        {
            return DbUtil.SelectTable("sp_GetTrainingAgendaDays", new SqlParameter("@training_id", training_id))
                .AsEnumerable()
                .Select(row =>
                {
                    var day = new TrainingEventModel.TrainingEventAgendaDay(training_id, row.GetColumnValue("orderId", 0))
                    {
                        Id = CommonHelper.GetGuidNullable(row["id"]),
                        IsActive = CommonHelper.GetBool(row["isActive"], false),
                        StartTime = row.GetColumnValue<TimeSpan?>("startTime")
                    };
                    day.ResetChanges();
                    return day;
                })
                .OrderBy(day => day.OrderId)
                .ToList();
        }

        /// <summary>
        /// The entries of the agenda day, by order.
        /// </summary>
        public static List<TrainingEventModel.TrainingEventAgendaEntry> SelectAgendaDayEntries(Guid agendaDay_id)
        {
            return DbUtil.SelectTable("sp_GetTrainingAgendaDayEntries", new SqlParameter("@agendaDay_id", agendaDay_id))
                .AsEnumerable()
                .Select(TrainingEventModel.TrainingEventAgendaEntry.ConvertFromDataRow)
                .OrderBy(entry => entry.OrderId)
                .ToList();
        }

        /// <summary>
        /// Saves the agenda day (new: gives it its id).
        /// </summary>
        public static void Save(TrainingEventModel.TrainingEventAgendaDay day, int user_id)
        {
            DataTable result = DbUtil.SelectTable("sp_SaveTrainingAgendaDay",
                new SqlParameter("@id", (object)day.Id ?? DBNull.Value),
                new SqlParameter("@training_id", day.TrainingId),
                new SqlParameter("@orderId", day.OrderId),
                new SqlParameter("@isActive", day.IsActive),
                new SqlParameter("@startTime", (object)day.StartTime ?? DBNull.Value),
                new SqlParameter("@user_id", user_id));
            day.Id = CommonHelper.GetGuid(result.Rows[0][0]);
        }

        /// <summary>
        /// Deletes the agenda day with its entries.
        /// </summary>
        public static void Delete(Guid agendaDay_id, int user_id)
        {
            DbUtil.ExecuteProcedure("sp_DeleteTrainingAgendaDay", new SqlParameter("@id", agendaDay_id), new SqlParameter("@user_id", user_id));
        }
    }
}
