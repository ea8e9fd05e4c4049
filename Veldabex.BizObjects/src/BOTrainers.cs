using System;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Trainers (external ones and users who train) and their assignment to training events.
    /// </summary>
    public class BOTrainers
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOTrainers));

        /// <summary>
        /// The external trainer's row (lastName, firstName, telephoneNumber, email, company, ...),
        /// or null.
        /// </summary>
        public static DataRow Select(Guid trainer_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetTrainer", new SqlParameter("@id", trainer_id));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// The trainer's row, from the external trainers or else from the users, with firstName
        /// and lastName; null when neither knows the id.
        /// </summary>
        public static DataRow GetTrainerOrUser(Guid trainer_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetTrainerOrUser", new SqlParameter("@id", trainer_id));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// The trainers of a training event in their order, each with the startDate and endDate
        /// of the assignment; from and until limit the assignments to a period when given.
        /// </summary>
        public static DataTable SelectForTraining(Guid training_id, DateTime? from, DateTime? until)
        {
            return DbUtil.SelectTable("sp_GetTrainersForTraining", new SqlParameter("@training_id", training_id),
                new SqlParameter("@from", (object)from ?? DBNull.Value), new SqlParameter("@until", (object)until ?? DBNull.Value));
        }

        /// <summary>
        /// The trainers of a training event as the user sees them, the user's own virtual session
        /// links included when withSessionCodes is set.
        /// </summary>
        public static DataTable SelectForTrainingAndUser(Guid training_id, int user_id, bool withSessionCodes)
        {
            return DbUtil.SelectTable("sp_GetTrainersForTrainingAndUser", new SqlParameter("@training_id", training_id),
                new SqlParameter("@user_id", user_id), new SqlParameter("@withSessionCodes", withSessionCodes));
        }

        public static Guid? Create(Guid mandator_id, bool multiMandator, int? user_id, string lastName, string firstName, string phone, string email,
            string company, string street, string zip, string city, string fee, string description, int? contactPersonId, bool isQualifiedTrainer, bool isInternal)
        {
            Guid id = Guid.NewGuid();
            bool saved = DbUtil.ExecuteProcedure("sp_CreateTrainer", new SqlParameter("@id", id), new SqlParameter("@mandator_id", mandator_id),
                new SqlParameter("@multiMandator", multiMandator), new SqlParameter("@user_id", (object)user_id ?? DBNull.Value),
                new SqlParameter("@lastName", (object)lastName ?? DBNull.Value), new SqlParameter("@firstName", (object)firstName ?? DBNull.Value),
                new SqlParameter("@telephoneNumber", (object)phone ?? DBNull.Value), new SqlParameter("@email", (object)email ?? DBNull.Value),
                new SqlParameter("@company", (object)company ?? DBNull.Value), new SqlParameter("@street", (object)street ?? DBNull.Value),
                new SqlParameter("@zip", (object)zip ?? DBNull.Value), new SqlParameter("@city", (object)city ?? DBNull.Value),
                new SqlParameter("@fee", (object)fee ?? DBNull.Value), new SqlParameter("@description", (object)description ?? DBNull.Value),
                new SqlParameter("@contactPersonID", (object)contactPersonId ?? DBNull.Value), new SqlParameter("@isQualifiedTrainer", isQualifiedTrainer),
                new SqlParameter("@isInternal", isInternal));
            if (!saved)
            {
                log.ErrorFormat("Trainer '{0}, {1}' could not be created", lastName, firstName);
                return null;
            }
            return id;
        }

        public static bool Change(Guid trainer_id, string lastName, string firstName, string phone, string email, string company, string street,
            string zip, string city, string fee, string description, int? contactPersonId, bool isQualifiedTrainer)
        {
            return DbUtil.ExecuteProcedure("sp_ChangeTrainer", new SqlParameter("@id", trainer_id),
                new SqlParameter("@lastName", (object)lastName ?? DBNull.Value), new SqlParameter("@firstName", (object)firstName ?? DBNull.Value),
                new SqlParameter("@telephoneNumber", (object)phone ?? DBNull.Value), new SqlParameter("@email", (object)email ?? DBNull.Value),
                new SqlParameter("@company", (object)company ?? DBNull.Value), new SqlParameter("@street", (object)street ?? DBNull.Value),
                new SqlParameter("@zip", (object)zip ?? DBNull.Value), new SqlParameter("@city", (object)city ?? DBNull.Value),
                new SqlParameter("@fee", (object)fee ?? DBNull.Value), new SqlParameter("@description", (object)description ?? DBNull.Value),
                new SqlParameter("@contactPersonID", (object)contactPersonId ?? DBNull.Value), new SqlParameter("@isQualifiedTrainer", isQualifiedTrainer));
        }

        /// <summary>
        /// Assigns the trainer to the training event at a position, with the trainer's virtual
        /// classroom session code where there is one.
        /// </summary>
        public static bool ApplyTrainerToTrainingEvent(Guid trainer_id, Guid training_id, int sortOrder, string sessionCode)
        {
            return DbUtil.ExecuteProcedure("sp_ApplyTrainerToTrainingEvent", new SqlParameter("@trainer_id", trainer_id),
                new SqlParameter("@training_id", training_id), new SqlParameter("@sortOrder", sortOrder),
                new SqlParameter("@sessionCode", (object)sessionCode ?? DBNull.Value));
        }

        public static bool RemoveTrainersFromTrainingEvent(Guid training_id)
        {
            return DbUtil.ExecuteProcedure("sp_DeleteTrainersFromTrainingEvent", new SqlParameter("@training_id", training_id));
        }
    }
}
