/*
 * Bundles what a venue mail about a training's rooms and media reads: the training action data,
 * room and media lists as CSV strings, the parking lists for hotel and training site, the
 * overnight stay text, the mandator logo and the location, user, training and organizer ids.
 */
using System;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// A mail to a training location about the rooms, media or dates booked for a training event.
    /// </summary>
    public class TrainingBookingContext : ITrainingBookingContext
    {
        /// <summary>
        /// Media, overnight stay and logo default to empty strings and the training and organizer
        /// ids to null, so a caller booking only rooms can pass just the first seven arguments.
        /// </summary>
        public TrainingBookingContext(TrainingActionContextData trainingData, string roomsCSV, string hotelParkingLocationList, string trainingParkingLocationList,
            Guid trainingLocationID, Guid mandatorId, int userId, string mediaCSV = "", string overnightStay = "", string mandatorLogo = "",
            Guid? TrainingId = null, Guid? OrganizerId = null)
        {
            TrainingData = trainingData;
            RoomsCSV = roomsCSV;
            HotelParkingLocationList = hotelParkingLocationList;
            TrainingParkingLocationList = trainingParkingLocationList;
            TrainingLocationID = trainingLocationID;
            MandatorId = mandatorId;
            UserId = userId;
            MediaCSV = mediaCSV;
            OvernightStay = overnightStay;
            MandatorLogo = mandatorLogo;
            // The parameters TrainingId and OrganizerId have the same names as the properties, so
            // the this. qualifier is what makes these assignments reach the properties.
            this.TrainingId = TrainingId;
            this.OrganizerId = OrganizerId;
        }

        public TrainingActionContextData TrainingData { get; }
        public string RoomsCSV { get; }
        public string MediaCSV { get; }
        public string HotelParkingLocationList { get; }
        public string TrainingParkingLocationList { get; }
        public string OvernightStay { get; }
        public string MandatorLogo { get; }
        public Guid TrainingLocationID { get; }
        public int UserId { get; }
        public Guid? TrainingId { get; }
        public Guid? OrganizerId { get; }
        public Guid MandatorId { get; }
        /// <summary>
        /// Not set by the constructor; it stays null until a caller assigns it, and
        /// NotificationUserList likewise.
        /// </summary>
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
