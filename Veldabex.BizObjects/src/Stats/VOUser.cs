/*
 * Serializable user value object: the string constructor loads name data through
 * BOUser.SelectByID, while the int constructor stores only the id and leaves FullName and
 * LoginName null.
 */
namespace Veldabex.BizObjects.Stats
{
    using System;
    using System.Data;

    #region Value objects

    [Serializable]
    public class VOUser
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public const int ANONYMOUS_LOGIN_USER_ID = 0;
        /// <summary>
        /// Sentinel ids: 0 above is anonymous login, -1 unspecified login, -2 the anonymous IMS
        /// user.
        /// </summary>
        public const int UNSPECIFIED_LOGIN_USER_ID = -1;
        public const int ANONYMOUS_IMS_USER_ID = -2;

        public int ID { get { return id; } }

        private int id = 0;

        /// <summary>
        /// Not serialized, so a deserialized instance has no row, while the copied name fields are
        /// kept.
        /// </summary>
        [NonSerialized] private DataRow data;

        private String fullName;
        private String loginName;

        public VOUser(int id)
        {
            this.id = id;
        }

        /// <summary>
        /// int.Parse throws on non-numeric input; FullName joins firstname and lastname with one
        /// space.
        /// </summary>
        public VOUser(string id) : this(int.Parse(id))
        {
            this.data = BOUser.SelectByID(int.Parse(id));
            this.fullName = this.data["firstname"] + " " + this.data["lastname"];
            this.loginName = this.data["descUserCn"].ToString();
        }

        public String FullName
        {
            get { return this.fullName; }
        }

        public String LoginName
        {
            get { return this.loginName; }
        }
    }

    #endregion
}
