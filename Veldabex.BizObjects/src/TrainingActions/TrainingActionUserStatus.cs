using System;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// A user's status on a training event, as the training's status procedures return it, with
    /// the user's logon, names, mail address and language that the training actions read.
    /// </summary>
    [Serializable]
    public class TrainingActionUserStatus
    {
        public int UserId { get; set; }
        public Guid Training_id { get; set; }
        public Guid TrainingTitle_id { get; set; }
        public string StatusCode { get; set; }
        public Guid? BookingOrganisationUnitId { get; set; }
        public string Logon { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? Language_ID { get; set; }
    }
}
