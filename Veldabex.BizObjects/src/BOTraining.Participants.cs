using System;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// The participants (user_id ...) booked active on the training events the filters select,
        /// as the current user may see them: of the mandator or of all (null), of one event, one
        /// title or one trainer (Guid.Empty for any), of a department (null for any) and with
        /// events between the dates (null for open).
        /// </summary>
        public static DataTable GetActiveParticipants(int currentUserId, Guid? mandator_id, Guid training_id, Guid trainingTitle_id, Guid trainer_id, string department, DateTime? fromDate, DateTime? toDate)
        {
            return DbUtil.SelectTable("sp_GetTrainingActiveParticipants", P("@current_user_id", currentUserId), P("@mandator_id", mandator_id),
                P("@training_id", training_id), P("@trainingTitle_id", trainingTitle_id), P("@trainer_id", trainer_id), P("@department", department),
                P("@fromDate", fromDate), P("@toDate", toDate));
        }

        /// <summary>
        /// The feedback sessions (id, test_id, user_id) of the training events the same
        /// filters select, one row a session.
        /// </summary>
        public static DataTable GetFeedbackSessions(Guid? mandator_id, Guid training_id, Guid trainingTitle_id, Guid trainer_id, string department, DateTime? fromDate, DateTime? toDate)
        {
            return DbUtil.SelectTable("sp_GetTrainingFeedbackSessions", P("@mandator_id", mandator_id), P("@training_id", training_id),
                P("@trainingTitle_id", trainingTitle_id), P("@trainer_id", trainer_id), P("@department", department),
                P("@fromDate", fromDate), P("@toDate", toDate));
        }
    }
}
