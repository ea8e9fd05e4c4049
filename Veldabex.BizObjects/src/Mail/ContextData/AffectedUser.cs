/*
 * Holds an immutable snapshot of the user a mail concerns and converts it into the
 * UserBasicDetails that mail contexts keep as their affected user.
 */
using System;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// The user a mail is about (and usually sent to).
    /// </summary>
    public class AffectedUser
    {
        /// <summary>
        /// Gender defaults to Gender.None when not given.
        /// </summary>
        public AffectedUser(int userId, string logon, string lastname, string firstname, int languageId, string email, Guid? mandatorId, Gender gender = Gender.None)
        {
            UserId = userId;
            Logon = logon;
            Lastname = lastname;
            Firstname = firstname;
            LanguageId = languageId;
            Email = email;
            MandatorId = mandatorId;
            Gender = gender;
        }

        public int UserId { get; }
        public string Logon { get; }
        public string Lastname { get; }
        public string Firstname { get; }
        public int LanguageId { get; }
        public string Email { get; }
        public Guid? MandatorId { get; }
        public Gender Gender { get; }

        public UserBasicDetails ToUserBasicDetails()
        {
            // Every value except MandatorId is copied. A user id of 0 or below becomes a null
            // UserId, so new AffectedUser(0, ...) yields details without a user id.
            return new UserBasicDetails
            {
                UserId = UserId > 0 ? (int?)UserId : null,
                Logon = Logon,
                FirstName = Firstname,
                LastName = Lastname,
                BusinessEmail = Email,
                LanguageId = LanguageId,
                Gender = Gender
            };
        }
    }
}
