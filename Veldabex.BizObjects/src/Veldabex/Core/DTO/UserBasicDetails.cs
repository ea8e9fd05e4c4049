using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The details of a user that a mail needs when the user is not looked up by id.
    /// </summary>
    public class UserBasicDetails
    {
        public int? UserId { get; set; }
        public string Logon { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BusinessEmail { get; set; }
        public int LanguageId { get; set; }
        public Gender Gender { get; set; }
    }
}
