using System;

namespace Veldabex.Core
{
    /// <summary>
    /// A user as a selection list shows it: the id and the name to display.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public UserInfo(int userId, string userName)
        {
            UserId = userId;
            UserName = userName;
        }

        public int UserId { get; }

        public string UserName { get; }
    }
}
