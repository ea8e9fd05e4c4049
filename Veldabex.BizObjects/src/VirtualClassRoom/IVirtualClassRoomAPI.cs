/*
 * Declares the calls the booking code makes against the classroom service, and
 * VirtualClassRoomAPIFactory hands out the implementation for a mandator, or null. In ViteroHelper
 * a booking calls AddUser to get an account id, then RegisterUser to put that account into a
 * group's activity, then GetJoinURL. The text after "sessionCode=" in the join address is kept,
 * and BuildJoinURL later turns it back into a link. Results come back as ids, flags or XML
 * documents, and the details of a failing call are read from LastError and LastErrorCode
 * afterwards.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Veldabex.BizObjects.VirtualClassRoom
{
    /// <summary>
    /// A virtual classroom service: its users, the groups and bookings (activities) of virtual
    /// trainings, their files and session codes. Failures are reported through LastError and
    /// LastErrorCode.
    /// </summary>
    public interface IVirtualClassRoomAPI
    {
        string LastError { get; }
        int LastErrorCode { get; }
        /// <summary>
        /// ViteroHelper treats a null or empty returned id as a failed account creation.
        /// </summary>
        string AddUser(IVirtualClassRoomUser netucateUser, string mandatorName);
        bool EditUser(IVirtualClassRoomUser viteroUser, string mandatorName);
        string GetUserID(string userName, string mandatorName);
        string GetUserID(IVirtualClassRoomUser netucateUser, string mandatorName);
        List<IVirtualClassRoomUser> GetUsersList();
        IVirtualClassRoomUser GetUser(string userid);
        bool DeleteUser(string id);
        bool DeleteUser(IVirtualClassRoomUser netucateUser);
        string GetUploadUserPictureURL(string userID);
        string GetUploadUserPictureURL(IVirtualClassRoomUser netucateUser);
        bool UploadUserPicture(string userID, string filename, string file, string type = null);
        int UploadFile(string fileName, byte[] dataBytes, string groupId, string type);
        bool DeleteFile(int nodeID);
        bool DeleteGroup(int groupID);
        XDocument GetGroupFolders(string groupID);
        /// <summary>
        /// Both methods take the activity by ref, so the implementation may replace the caller's
        /// instance; read it from the variable after the call.
        /// </summary>
        List<int> GetRoomSizes(ref IVirtualClassRoomActivity virtualClassRoomActivity);
        bool AddActivity(ref IVirtualClassRoomActivity virtualClassRoomActivity);
        bool EditActivity(IVirtualClassRoomActivity virtualClassRoomActivity);
        IVirtualClassRoomActivity GetActivity(string activityID);
        bool DeleteActivity(string activityID);
        bool DeleteActivity(IVirtualClassRoomActivity virtualClassRoomActivity);
        bool EditActivitySchedule(VirtualClassRoomActivitySchedule netucateActivitySchedule);
        VirtualClassRoomActivitySchedule GetActivitySchedule(string activityID);
        /// <summary>
        /// ViteroHelper passes false for isAssistant and sendIniviteEmail, and calls GetJoinURL
        /// only when this returns true.
        /// </summary>
        bool RegisterUser(string activityID, string userID, string groupID, bool isTrainer, bool isAssistant, bool sendIniviteEmail);
        bool UnregisterUser(string activityID, string userID);
        List<IVirtualClassRoomUser> GetRegisteredUsers(string activityID);
        List<IVirtualClassRoomActivity> GetUserRegistration(string userID, VirtualClassRoomUserRoleType userRoleType, bool includedExpired);
        string GetLoginURL(string userID);
        /// <summary>
        /// ViteroHelper takes the session code from the text after the first "sessionCode=" in this
        /// address, matched in any case; an address without it yields no code.
        /// </summary>
        string GetJoinURL(string activityID, string userID);
        /// <summary>
        /// Takes a stored session code, not an activity id; ViteroHelper wraps the result in an
        /// HTML link when asked.
        /// </summary>
        string BuildJoinURL(string sessionCode);
        XDocument GetSessionsRecording(string start, string end, string groupID, string customerID);
        XDocument GetSessionUsersRecording(string start, string end, string groupID, string customerID);
        bool SetPassword(IVirtualClassRoomUser viteroUser, string mandatorName);
        bool SetPassword(string loginName, string mandatorName);
        void SyncUsers();
        void SyncUsers(bool forceWrite);
    }
}
