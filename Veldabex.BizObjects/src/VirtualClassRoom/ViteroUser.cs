/*
 * A plain implementation of IVirtualClassRoomUser: the constructor fills the identity and contact
 * fields, and the rest are set afterwards, as ViteroHelper does with UserRoleType.
 */
namespace Veldabex.BizObjects.VirtualClassRoom
{
    public class ViteroUser : IVirtualClassRoomUser
    {
        public ViteroUser(string userID, string userName, string firstName, string surname, string email)
        {
            UserID = userID;
            UserName = userName;
            FirstName = firstName;
            Surname = surname;
            Email = email;
        }

        public string UserID { get; set; }
        /// <summary>
        /// A read-only alias of UserID, so setting UserID changes both.
        /// </summary>
        public string userId => UserID;
        /// <summary>
        /// A null or empty UserID gives "0". For example, the new ViteroUser(string.Empty, ...)
        /// that ViteroHelper builds before AddUser has uuid "0"; any other id is returned
        /// unchanged.
        /// </summary>
        public string uuid => string.IsNullOrEmpty(UserID) ? "0" : UserID;
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string Title { get; set; }
        public string Company { get; set; }
        public string Locale { get; set; }
        public string TimeZone { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Mobile { get; set; }
        public string Country { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string Street { get; set; }
        public VirtualClassRoomUserRoleType UserRoleType { get; set; }
    }
}
