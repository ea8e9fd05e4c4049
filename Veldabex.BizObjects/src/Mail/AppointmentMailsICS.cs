using System;
using System.Data;
using System.Globalization;
using System.Text;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The calendar item (iCalendar, RFC 5545) of a training event that goes with the booking and
    /// cancellation mails: one event with the training's id as its UID, so a CANCEL removes what a
    /// REQUEST or PUBLISH put in the calendar.
    /// </summary>
    public static class AppointmentMailsICS
    {
        public enum Method
        {
            REQUEST,
            PUBLISH,
            CANCEL
        }

        /// <summary>
        /// The calendar item of a training from its data row (id or training_id, startDate, endDate,
        /// title, titleForLearners, location, description, externalLink, isMsTeams).
        /// </summary>
        public static string BuildICSItemFromTraining(DataRow training, Method method, string receiverEmailAddress,
            string orgSignatureAndSenderMail, string virtualSessionLink, int? reminderHoursBeforeStart)
        {
            Func<string, object> value = column => training.Table.Columns.Contains(column) ? training[column] : null;
            Guid id = CommonHelper.GetGuid(value("id") ?? value("training_id"));
            DateTime start = CommonHelper.GetDate(value("startDate")) ?? DateTime.Now;
            return BuildICSItemFromTraining(id, start, CommonHelper.GetDate(value("endDate")), value("title") as string,
                value("titleForLearners") as string, value("location") as string, value("description") as string,
                value("externalLink") as string, CommonHelper.GetBool(value("isMsTeams"), false), method, receiverEmailAddress,
                orgSignatureAndSenderMail, virtualSessionLink, reminderHoursBeforeStart);
        }

        /// <summary>
        /// The calendar item of a training. An online training (MS Teams, hybrid) takes its meeting
        /// link as location; a virtual classroom link goes into the description. A reminder is set
        /// reminderHoursBeforeStart hours ahead when that is set and above 0.
        /// </summary>
        public static string BuildICSItemFromTraining(Guid ItemId, DateTime Start, DateTime? End, string Title, string TitleForLearners,
            string Location, string Description, string ExternalLink, bool isOnlineTraining, Method method, string receiverEmailAddress,
            string orgSignatureAndSenderMail, string virtualSessionLink = null, int? reminderHoursBeforeStart = null, bool isHybrid = false)
        {
            string location = Location;
            if (isOnlineTraining && !string.IsNullOrEmpty(ExternalLink))
            {
                location = isHybrid && !string.IsNullOrEmpty(Location) ? Location + ", " + ExternalLink : ExternalLink;
            }
            string description = Description ?? string.Empty;
            if (!string.IsNullOrEmpty(virtualSessionLink))
            {
                description = (description + "\n" + virtualSessionLink).Trim();
            }

            var ics = new StringBuilder();
            ics.Append("BEGIN:VCALENDAR\r\n");
            ics.Append("VERSION:2.0\r\n");
            ics.Append("PRODID:-//Veldabex//Trainings//EN\r\n");
            ics.Append("METHOD:").Append(method).Append("\r\n");
            ics.Append("BEGIN:VEVENT\r\n");
            ics.Append("UID:").Append(ItemId).Append("\r\n");
            ics.Append("SEQUENCE:").Append(method == Method.CANCEL ? 1 : 0).Append("\r\n");
            ics.Append("DTSTAMP:").Append(UtcStamp(DateTime.Now)).Append("\r\n");
            ics.Append("DTSTART:").Append(UtcStamp(Start)).Append("\r\n");
            ics.Append("DTEND:").Append(UtcStamp(End ?? Start)).Append("\r\n");
            ics.Append("SUMMARY:").Append(Escape(string.IsNullOrEmpty(TitleForLearners) ? Title : TitleForLearners)).Append("\r\n");
            if (!string.IsNullOrEmpty(location))
            {
                ics.Append("LOCATION:").Append(Escape(location)).Append("\r\n");
            }
            if (!string.IsNullOrEmpty(description))
            {
                ics.Append("DESCRIPTION:").Append(Escape(description)).Append("\r\n");
            }
            if (!string.IsNullOrEmpty(orgSignatureAndSenderMail))
            {
                ics.Append("ORGANIZER:mailto:").Append(orgSignatureAndSenderMail).Append("\r\n");
            }
            if (!string.IsNullOrEmpty(receiverEmailAddress))
            {
                ics.Append("ATTENDEE;ROLE=REQ-PARTICIPANT;RSVP=FALSE:mailto:").Append(receiverEmailAddress).Append("\r\n");
            }
            ics.Append("STATUS:").Append(method == Method.CANCEL ? "CANCELLED" : "CONFIRMED").Append("\r\n");
            if (reminderHoursBeforeStart > 0 && method != Method.CANCEL)
            {
                ics.Append("BEGIN:VALARM\r\n");
                ics.Append("TRIGGER:-PT").Append(reminderHoursBeforeStart).Append("H\r\n");
                ics.Append("ACTION:DISPLAY\r\n");
                ics.Append("DESCRIPTION:").Append(Escape(string.IsNullOrEmpty(TitleForLearners) ? Title : TitleForLearners)).Append("\r\n");
                ics.Append("END:VALARM\r\n");
            }
            ics.Append("END:VEVENT\r\n");
            ics.Append("END:VCALENDAR\r\n");
            return ics.ToString();
        }

        private static string UtcStamp(DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
        }
    }
}
