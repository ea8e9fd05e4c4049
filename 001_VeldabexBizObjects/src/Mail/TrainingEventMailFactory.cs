using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The training event mails; those to a participant (withParticipantDetails) also carry the
    /// participant's join link of a virtual training and the parking of the training's hotels.
    /// </summary>
    public class TrainingEventMailFactory : TrainingModelMailFactory
    {
        private readonly bool _withParticipantDetails;

        public TrainingEventMailFactory(bool withParticipantDetails)
        {
            _withParticipantDetails = withParticipantDetails;
        }

        public override void AddPlaceholders(ITrainingModelContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            base.AddPlaceholders(context, mandator, languageId, placeholders);
            if (_withParticipantDetails)
            {
                placeholders["virtualSessionLink"] = context.VirtualSessionLink;
                placeholders["hotelParking"] = BOTrainingAction.GetHotelParkingLocations(context.TrainingId, mandator, new List<System.Guid>());
            }
        }
    }
}
