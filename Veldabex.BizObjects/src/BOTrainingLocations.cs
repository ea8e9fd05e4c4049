using System;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.MailObjects;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Training locations with their rooms and media, and their bookings for training events.
    /// </summary>
    public class BOTrainingLocations
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOTrainingLocations));

        /// <summary>
        /// The location's row; where there is none, an empty row of the result (its id is null).
        /// </summary>
        public static DataRow GetTrainingLocation(Guid trainingLocation_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetTrainingLocation", new SqlParameter("@id", trainingLocation_id));
            return table.Rows.Count > 0 ? table.Rows[0] : table.NewRow();
        }

        /// <summary>
        /// The calendar item of a venue mail about the training event's rooms and media: sent to
        /// the location's address, organized by the sender of the training's calendar items.
        /// </summary>
        public static ICSNotification CreateICSNotificationStrings(AppUser appUser, AppointmentMailsICS.Method method, Guid trainingLocation_id, ITrainingBookingContext context)
        {
            var training = context.TrainingData;
            return CreateICSNotification(method, context.TrainingId ?? Guid.Empty, training.StartDate ?? DateTime.Now, training.EndDate, training.Title,
                training.Location, training.ExternalLink, trainingLocation_id, training.GetOrganizerICSMail(appUser.Mandator).Address);
        }

        /// <summary>
        /// The calendar item of a venue mail about a training action (as CreateICSNotificationStrings).
        /// </summary>
        public static ICSNotification CreateICSNotificationStringsFromTrainingModel(AppUser appUser, AppointmentMailsICS.Method method, Guid trainingLocation_id, ITrainingModelContext context)
        {
            var training = context.TrainingModel;
            return CreateICSNotification(method, training.Id, training.StartDate, training.EndDate, training.Title,
                training.FullData.GetColumnValue<string>("location"), training.ExternalLink, trainingLocation_id, training.GetICSOrganizerSenderMail(appUser.Mandator).Address);
        }

        private static ICSNotification CreateICSNotification(AppointmentMailsICS.Method method, Guid trainingId, DateTime start, DateTime? end, string title,
            string location, string externalLink, Guid trainingLocation_id, string organizerAddress)
        {
            string receiver = GetTrainingLocation(trainingLocation_id).GetColumnValue<string>("email");
            return new ICSNotification
            {
                AlternateViewMIME = string.Format("text/calendar; method={0}", method),
                AlternateViewContents = AppointmentMailsICS.BuildICSItemFromTraining(trainingId, start, end, title, title, location, null, externalLink,
                    !string.IsNullOrEmpty(externalLink), method, receiver, organizerAddress)
            };
        }

        public static DataRow GetTrainingLocationRoom(Guid room_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetTrainingLocationRoom", new SqlParameter("@id", room_id));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public static DataRow GetTrainingLocationMedia(Guid media_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetTrainingLocationMedia", new SqlParameter("@id", media_id));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public static DataTable GetTrainingLocationsForTrainingEvent(Guid training_id)
        {
            return DbUtil.SelectTable("sp_GetTrainingLocationsForTrainingEvent", new SqlParameter("@training_id", training_id));
        }

        public static DataTable GetRoomsForTraining(Guid training_id)
        {
            return DbUtil.SelectTable("sp_GetRoomsForTraining", new SqlParameter("@training_id", training_id));
        }

        /// <summary>
        /// The media booked for an item (media_id, title, quantity ...).
        /// </summary>
        public static DataTable GetMediaForItem(Guid item_id)
        {
            return DbUtil.SelectTable("sp_GetMediaForItem", new SqlParameter("@item_id", item_id));
        }

        /// <summary>
        /// Books the room for the training and returns the booking's id, null when the room is
        /// already booked at that time.
        /// </summary>
        public static Guid? BookLocationRoomForTraining(Guid room_id, Guid training_id)
        {
            DataTable table = DbUtil.SelectTable("sp_BookLocationRoomForTraining", new SqlParameter("@room_id", room_id), new SqlParameter("@training_id", training_id));
            return table.Rows.Count > 0 && !table.Rows[0].IsNull("id") ? (Guid?)table.Rows[0]["id"] : null;
        }

        /// <summary>
        /// Removes the training's booking of one room, or of all its rooms when room_id is null.
        /// </summary>
        public static void RemoveLocationRoomsFromTrainingEvent(Guid training_id, Guid? room_id)
        {
            Run("sp_DeleteLocationRoomsFromTrainingEvent", new SqlParameter("@training_id", training_id),
                new SqlParameter("@room_id", (object)room_id ?? DBNull.Value));
        }

        public static void BookMediaForItem(Guid media_id, Guid item_id, int quantity)
        {
            Run("sp_BookMediaForItem", new SqlParameter("@media_id", media_id), new SqlParameter("@item_id", item_id),
                new SqlParameter("@quantity", quantity));
        }

        public static void RemoveMediaFromItem(Guid item_id, Guid media_id)
        {
            Run("sp_DeleteMediaFromItem", new SqlParameter("@item_id", item_id), new SqlParameter("@media_id", media_id));
        }

        private static void Run(string procedureName, params SqlParameter[] parameters)
        {
            if (!DbUtil.ExecuteProcedure(procedureName, parameters))
                log.ErrorFormat("{0} failed", procedureName);
        }
    }
}
