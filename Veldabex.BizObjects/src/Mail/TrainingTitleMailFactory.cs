/*
 * Fills the placeholders of a training title mail from an ITrainingTitleContext, looking up the
 * creating user by id to get the name fields.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Training title notifications: {title}, {login}, {firstname}, {lastname} (of the creating user).
    /// </summary>
    public class TrainingTitleMailFactory : CoordinatedMailFactory<ITrainingTitleContext>
    {
        public override void AddPlaceholders(ITrainingTitleContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            // If this lookup yields null, the null-conditionals store null for firstname and
            // lastname, while {login} still comes from the context.
            var creator = AppUser.Get(context.CreatorUserId);
            placeholders["title"] = context.Title;
            placeholders["login"] = context.CreatorLogon;
            // {firstname} is read from the Surname property.
            placeholders["firstname"] = creator?.Surname;
            placeholders["lastname"] = creator?.Lastname;
        }

        protected override Guid? ItemIdOf(ITrainingTitleContext context) => context.TrainingTitleId;
    }
}
