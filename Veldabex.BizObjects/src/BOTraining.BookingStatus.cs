using System;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// How users come to a training, as stored in the workflow column of titles and events.
        /// </summary>
        public enum WorkflowType
        {
            Unknown = -1,
            NotSet = 0,
            Pull = 1,
            Push = 2,
            TrainingAndEduCatalog = 3
        }

        /// <summary>
        /// A user's status on a training event, by the status codes the database reports
        /// (fn_GetTrainingStatusCodeForUser). The order is the order of the codes: later statuses
        /// compare greater.
        /// </summary>
        public enum BookingStatus
        {
            S10_NO_BOOKINGS,
            S20_BOOKABLE,
            S25_EXPIRED,
            S27_IS_WAITING,
            S30_BOOKED,
            S50_INVITED,
            S55_INVITATION_ACKNOWLEDGED,
            S60_CANCELLED,
            S68_HAS_WAITLIST,
            S70_FULL,
            S82_NO_SHOW,
            S82_WAS_PRESENT,
            S83_CLOSED,
            S85_PARTICIPATED_NO_POLLS,
            S90_PARTICIPATED
        }

        public static class Columns
        {
            public static readonly string IsMsTeams = "isMsTeams";
            public static readonly string IsMicroTraining = "isMicroTraining";
            public static readonly string TrainingEvents = "trainingEvents";
            public static readonly string SubjectId = "subject_id";
        }

        /// <summary>
        /// The status of a stored status code ("S30_BOOKED"); an empty or unknown code is
        /// S10_NO_BOOKINGS.
        /// </summary>
        public static BookingStatus ParseBookingStatus(string statusCode)
        {
            BookingStatus status;
            return Enum.TryParse(statusCode, out status) && Enum.IsDefined(typeof(BookingStatus), status) ? status : BookingStatus.S10_NO_BOOKINGS;
        }
    }
}
