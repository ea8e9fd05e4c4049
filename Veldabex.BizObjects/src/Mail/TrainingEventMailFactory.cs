using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Mails about an action on a training event to one user: the placeholders of
    /// TrainingModelMailFactory; with the user, also {firstname}, {lastname} and {login} of the
    /// affected user.
    /// </summary>
    public class TrainingEventMailFactory : TrainingModelMailFactory
    {
        private readonly bool _withAffectedUser;

        public TrainingEventMailFactory(bool withAffectedUser)
        {
            _withAffectedUser = withAffectedUser;
        }

        public override void AddPlaceholders(ITrainingModelContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            base.AddPlaceholders(context, mandator, languageId, placeholders);
            if (_withAffectedUser && context.AffectedUserDetails != null)
            {
                placeholders["firstname"] = context.AffectedUserDetails.FirstName;
                placeholders["lastname"] = context.AffectedUserDetails.LastName;
                placeholders["login"] = context.AffectedUserDetails.Logon;
            }
        }
    }
}
