/*
 * Finds user ids by an Azure AD object id or by logon, and assigns a user's role. It also supplies
 * an equality comparer for user models that compares what the user administration shows. Both
 * lookups share ScalarUserId, which opens a DbAccess, reads one scalar and closes the connection
 * in a finally block. A missing value, whether null or DBNull, comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// The user linked to this Azure AD object id (tblUserExternalReferences); null for none or
        /// for a null id.
        /// </summary>
        public static int? GetUserIdByExternalId(Guid? azureId)
        {
            // With no id there is nothing to look up, so the database is not called.
            if (!azureId.HasValue)
            {
                return null;
            }
            return ScalarUserId("sp_GetUserIdByExternalId", new List<SqlParameter> { new SqlParameter("@azureAD_id", azureId.Value) });
        }

        /// <summary>
        /// The mandator's (not deleted) user with this logon; null for none, or an exception when
        /// <paramref name="throwIfNotFound"/>.
        /// </summary>
        public static int? GetUserIdFromUsername(string logon, Guid mandatorId, bool throwIfNotFound)
        {
            int? id = ScalarUserId("sp_GetUserIdByLogin", new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@login", logon)
            });
            // Throws only when the caller asks for it. The exception carries the Success return
            // code, because the call ran and only no user came back.
            if (!id.HasValue && throwIfNotFound)
            {
                throw new DatabaseException("User '" + logon + "' not found", "sp_GetUserIdByLogin", (int)DbAccess.ReturnCode.Success);
            }
            return id;
        }

        /// <summary>Makes <paramref name="roleId"/> the user's role (the SecurityID of <see cref="Select(int)"/>).</summary>
        public static void AssignRole(int userId, int roleId)
        {
            DbAccess access = new DbAccess();
            try
            {
                int res = access.Execute("sp_AssignUserRole", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@role_id", roleId)
                });
                // A return code other than Success becomes a DatabaseException. The finally block
                // still closes the connection.
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_AssignUserRole", res);
            }
            finally
            {
                access.CloseConnection();
            }
        }

        private static int? ScalarUserId(string procedure, List<SqlParameter> parameters)
        {
            DbAccess access = new DbAccess();
            try
            {
                object id = access.ExecuteScalar(procedure, parameters);
                // Convert.ToInt32 accepts whatever numeric type the procedure returns, so 42 as an
                // int or as a decimal both give 42.
                return id == null || id == DBNull.Value ? (int?)null : Convert.ToInt32(id);
            }
            finally
            {
                access.CloseConnection();
            }
        }

        /// <summary>
        /// Equal in what the user administration shows: names, logon, identifiers, status, Azure
        /// AD id, both contacts and the organisation units.
        /// </summary>
        public static readonly IEqualityComparer<UserModel> UserViewComparer = new UserModelViewComparer();

        private sealed class UserModelViewComparer : IEqualityComparer<UserModel>
        {
            public bool Equals(UserModel x, UserModel y)
            {
                // Two references to the same model, including both being null, are equal without
                // comparing fields.
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                // Organisation units are compared as keyed pairs, so order does not matter. The
                // counts must match and every key of x must be found in y with an equal value.
                return x.UserID == y.UserID && x.Logon == y.Logon && x.FirstName == y.FirstName && x.LastName == y.LastName
                    && x.Gender == y.Gender && x.InternalID == y.InternalID && x.ExternalID == y.ExternalID && x.Birthday == y.Birthday
                    && x.AzureId == y.AzureId && x.UserStatus == y.UserStatus
                    && ContactEquals(x.BusinessContact, y.BusinessContact) && ContactEquals(x.PrivateContact, y.PrivateContact)
                    && x.OrganisationUnits.Count == y.OrganisationUnits.Count
                    && x.OrganisationUnits.All(ou => y.OrganisationUnits.TryGetValue(ou.Key, out var position) && position == ou.Value);
            }

            public int GetHashCode(UserModel obj)
            {
                // Only UserID and Logon feed the hash, and both are compared in Equals, so equal
                // models always get equal hashes. For UserID 5 with a null Logon, the hash is 5 ^
                // string.Empty.GetHashCode().
                return obj == null ? 0 : obj.UserID ^ (obj.Logon ?? string.Empty).GetHashCode();
            }

            private static bool ContactEquals(ContactData x, ContactData y)
            {
                // Two null contacts are equal, and a null contact never equals a non-null one.
                if (x == null || y == null) return x == y;
                return x.Street == y.Street && x.Number == y.Number && x.ZipCode == y.ZipCode && x.Town == y.Town
                    && x.CountryValue == y.CountryValue && x.Phone == y.Phone && x.Mobile == y.Mobile && x.EMail == y.EMail;
            }
        }
    }
}
