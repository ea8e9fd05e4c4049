/*
 * Describes the user behind a mail at three levels of detail, each constructor chaining to a
 * simpler one so that MandatorId is set in every case.
 */
using System;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The user who caused a mail (the author of a posting), as far as the mail names them.
    /// </summary>
    public class ExecutingUser
    {
        public ExecutingUser(Guid mandatorId)
        {
            MandatorId = mandatorId;
        }

        /// <summary>
        /// UserId, Logon, the names and LanguageId keep their defaults, 0 or null, with this
        /// constructor.
        /// </summary>
        public ExecutingUser(string name, string phone, string email, Guid mandatorId) : this(mandatorId)
        {
            Name = name;
            Phone = phone;
            Email = email;
        }

        /// <summary>
        /// Name joins first and last name and trims: "Ann" and "Lee" give "Ann Lee", null and "Lee"
        /// give "Lee" because null concatenates as empty; Phone stays null.
        /// </summary>
        public ExecutingUser(int userId, string logon, string lastname, string firstname, int languageId, string email, Guid mandatorId)
            : this((firstname + " " + lastname).Trim(), null, email, mandatorId)
        {
            UserId = userId;
            Logon = logon;
            Lastname = lastname;
            Firstname = firstname;
            LanguageId = languageId;
        }

        public int UserId { get; }
        public string Logon { get; }
        public string Lastname { get; }
        public string Firstname { get; }
        public int LanguageId { get; }
        public string Name { get; }
        public string Phone { get; }
        public string Email { get; }
        public Guid MandatorId { get; }
    }
}
