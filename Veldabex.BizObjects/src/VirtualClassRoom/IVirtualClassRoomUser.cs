namespace Veldabex.BizObjects.VirtualClassRoom
{
    /// <summary>
    /// A user of the virtual classroom service and, in a group, its role there.
    /// </summary>
    public interface IVirtualClassRoomUser
    {
        string UserID { get; set; }
        /// <summary>The service's id of the user, as its participant lists name it.</summary>
        string userId { get; }
        /// <summary>The user's unique id on the service; "0" for none.</summary>
        string uuid { get; }
        string UserName { get; set; }
        string Password { get; set; }
        string FirstName { get; set; }
        string Surname { get; set; }
        string Email { get; set; }
        string Title { get; set; }
        string Company { get; set; }
        string Locale { get; set; }
        string TimeZone { get; set; }
        string Phone { get; set; }
        string Fax { get; set; }
        string Mobile { get; set; }
        string Country { get; set; }
        string Zip { get; set; }
        string City { get; set; }
        string Street { get; set; }
        VirtualClassRoomUserRoleType UserRoleType { get; set; }
    }
}
