using System;
using Veldabex.BizObjects.TrainingActions;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// What the venue's mails about a training event's rooms and media are filled from.
    /// </summary>
    public interface ITrainingBookingContext : ICoordinatedMailContext
    {
        TrainingActionContextData TrainingData { get; }
        string RoomsCSV { get; }
        string MediaCSV { get; }
        string HotelParkingLocationList { get; }
        string TrainingParkingLocationList { get; }
        string OvernightStay { get; }
        string MandatorLogo { get; }
        Guid TrainingLocationID { get; }
        int UserId { get; }
        Guid? TrainingId { get; }
        Guid? OrganizerId { get; }
    }
}
