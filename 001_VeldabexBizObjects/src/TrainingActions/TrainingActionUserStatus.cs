using System;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// A user's status on a training event, as the training's status procedures return it.
    /// </summary>
    [Serializable]
    public class TrainingActionUserStatus
    {
        public int UserId { get; set; }
        public Guid Training_id { get; set; }
        public Guid TrainingTitle_id { get; set; }
        public string StatusCode { get; set; }
        public Guid? BookingOrganisationUnitId { get; set; }
    }
}
