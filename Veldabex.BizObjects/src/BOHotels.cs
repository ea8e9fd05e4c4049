using System;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Hotels offered with training events, and the overnight stays of their participants.
    /// </summary>
    public class BOHotels
    {
        public static DataRow GetHotel(Guid hotel_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetHotel", new SqlParameter("@id", hotel_id));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// The hotels of a training event in their order; with a user, as far as that user may see
        /// them.
        /// </summary>
        public static DataTable GetHotelsForTrainingEvent(Guid training_id, int? user_id = null)
        {
            return DbUtil.SelectTable("sp_GetHotelsForTrainingEvent", new SqlParameter("@training_id", training_id),
                new SqlParameter("@user_id", (object)user_id ?? DBNull.Value));
        }

        /// <summary>
        /// The nights a participant stays for a training event (all participants' nights when
        /// user_id is null).
        /// </summary>
        public static DataTable GetOvernightDateForTrainingUser(Guid training_id, int? user_id)
        {
            return DbUtil.SelectTable("sp_GetOvernightDateForTrainingUser", new SqlParameter("@training_id", training_id),
                new SqlParameter("@user_id", (object)user_id ?? DBNull.Value));
        }

        public static bool ApplyHotelToTrainingEvent(Guid hotel_id, Guid training_id, int sortOrder)
        {
            return DbUtil.ExecuteProcedure("sp_ApplyHotelToTrainingEvent", new SqlParameter("@hotel_id", hotel_id), new SqlParameter("@training_id", training_id),
                new SqlParameter("@sortOrder", sortOrder));
        }

        /// <summary>
        /// Removes one hotel from the training event, or all of them when hotel_id is null.
        /// </summary>
        public static bool RemoveHotelsFromTrainingEvent(Guid training_id, Guid? hotel_id)
        {
            return DbUtil.ExecuteProcedure("sp_DeleteHotelsFromTrainingEvent", new SqlParameter("@training_id", training_id),
                new SqlParameter("@hotel_id", (object)hotel_id ?? DBNull.Value));
        }
    }
}
