using System;
using System.Linq;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// One recipient of a mail; LanguageId selects the language of the template text.
    /// </summary>
    public class MailRecipient
    {
        public MailRecipient()
        {
        }

        public MailRecipient(UserBasicDetails details)
        {
            UserId = details.UserId.GetValueOrDefault();
            Logon = details.Logon;
            FirstName = details.FirstName;
            LastName = details.LastName;
            Email = details.BusinessEmail;
            LanguageId = details.LanguageId;
            Gender = details.Gender;
        }

        public int UserId { get; set; }
        public Guid MandatorId { get; set; }
        public string Logon { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int LanguageId { get; set; }
        public Gender Gender { get; set; }

        /// <summary>The recipient's status on the training a training action works on.</summary>
        public BOTraining.BookingStatus BookingStatus { get; set; }

        /// <summary>The organisation unit that books the recipient on a training.</summary>
        public Guid? BookingOrganisationUnit_id { get; set; }

        /// <summary>The education time the recipient is credited with for the item.</summary>
        public int? EducationTime { get; set; }

        public string GetFullName()
        {
            return string.Join(" ", new[] { FirstName, LastName }.Where(n => !string.IsNullOrEmpty(n)));
        }
    }
}
