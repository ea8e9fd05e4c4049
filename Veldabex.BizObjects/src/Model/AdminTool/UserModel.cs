/*
 * Loads and saves one user of the administration through stored procedures. sp_GetUserModel
 * returns up to three result sets, the user row, the contact rows and the organisation unit rows,
 * which LoadDataFromDatabase spreads over the properties. SaveDataToDatabase writes the user, then
 * the organisation units, then both contacts, all with one DbAccess. The order matters, because
 * the later procedures need the id that sp_SaveUserModel hands back for a new user. Any procedure
 * that does not report success throws a DatabaseException naming it, which skips the steps after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Model.AdminTool
{
    /// <summary>
    /// Admin model of one user: name, logon, identifiers and the business and private contact.
    /// </summary>
    [Serializable]
    public class UserModel : AbstractModelBase<int>
    {
        /// <summary>
        /// contactType values of the contact rows: on load they pick which property a row fills,
        /// and on save they go to sp_SaveUserContactData; on load a row with any other value is
        /// ignored.
        /// </summary>
        private const int BusinessContactType = 1;
        private const int PrivateContactType = 2;

        /// <summary>
        /// Alias of the base Id for the procedures: an unsaved user whose Id is null reads as 0.
        /// </summary>
        public int UserID
        {
            get { return Id ?? 0; }
            set { Id = value; }
        }

        public Guid Mandator_Id { get; set; }
        public string Logon { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Gender Gender { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
        public DateTime? Birthday { get; set; }
        public BOUser.ContactData BusinessContact { get; set; } = new BOUser.ContactData();
        public BOUser.ContactData PrivateContact { get; set; } = new BOUser.ContactData();
        public Guid? AzureId { get; set; }
        public string Company { get; set; }
        public string Title { get; set; }
        public int? Language_Id { get; set; }
        public AppUser.UserStatus UserStatus { get; set; }
        public DateTime? UserStatusStart { get; set; }
        public TgAssignmentType TgAssignmentType { get; set; }
        public Dictionary<Guid, OrganisationUnitPosition> OrganisationUnits { get; set; } = new Dictionary<Guid, OrganisationUnitPosition>();

        /// <summary>
        /// Changed from the loaded user in what the administration shows; a user that was not
        /// loaded is new and so changed.
        /// </summary>
        [NotViewEquatable]
        public override bool HasChanged => base.HasChanged || !(_originalModel is UserModel original) || !BOUser.UserViewComparer.Equals(original, this);

        /// <summary>
        /// Reads the user's row and contacts (sp_GetUserModel: the user, then one row per contact
        /// with its contactType, 1 business and 2 private).
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Declared outside the try so the rows can still be read after the finally closes the
            // connection.
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetUserModel", new List<SqlParameter> { new SqlParameter("@user_id", UserID) });
                // A failure code throws before any property is set, so the model keeps its earlier
                // values; the finally still closes the connection.
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUserModel", res);
            }
            finally
            {
                db.CloseConnection();
            }
            // An unknown user id is only logged, and the method returns with every property as it
            // was, OrganisationUnits included.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                log.WarnFormat("User {0} not found", UserID);
                return;
            }

            // Only the first row of the first table is read; null text columns become empty
            // strings through DBNull's ToString, while birthday, azureAD_id and statusStart become
            // null.
            DataRow row = ds.Tables[0].Rows[0];
            Mandator_Id = CommonHelper.GetGuid(row["mandator_id"]);
            Logon = row["descUserCn"].ToString();
            FirstName = row["firstname"].ToString();
            LastName = row["lastname"].ToString();
            // Gender, status and tgAssignmentType are cast from their stored integers, and the
            // cast does not check that the enum defines the value.
            Gender = (Gender)CommonHelper.GetInt(row["gender"], 0);
            InternalID = row["internalID"].ToString();
            ExternalID = row["externalID"].ToString();
            Birthday = row.IsNull("birthday") ? (DateTime?)null : (DateTime)row["birthday"];
            AzureId = row.IsNull("azureAD_id") ? (Guid?)null : CommonHelper.GetGuid(row["azureAD_id"]);
            UserStatus = (AppUser.UserStatus)CommonHelper.GetInt(row["status"], 0);
            UserStatusStart = row.IsNull("statusStart") ? (DateTime?)null : (DateTime)row["statusStart"];
            TgAssignmentType = (TgAssignmentType)CommonHelper.GetInt(row["tgAssignmentType"], 0);

            // Contacts are optional: with no second table, BusinessContact and PrivateContact keep
            // their current values, which on a fresh model are the empty ContactData set at
            // declaration.
            if (ds.Tables.Count > 1)
            {
                foreach (DataRow contactRow in ds.Tables[1].Rows)
                {
                    // country holds the enum's name, the same string SaveContact writes with
                    // CountryValue.ToString(), and Enum.Parse reads it back; a name the enum lacks
                    // makes Enum.Parse throw.
                    var contact = new BOUser.ContactData
                    {
                        Street = contactRow["streetname"].ToString(),
                        Number = contactRow["streetnumber"].ToString(),
                        ZipCode = contactRow["zipcode"].ToString(),
                        Town = contactRow["town"].ToString(),
                        CountryValue = contactRow.IsNull("country") ? (BOUser.ContactData.Country?)null
                            : (BOUser.ContactData.Country)Enum.Parse(typeof(BOUser.ContactData.Country), contactRow["country"].ToString()),
                        Phone = contactRow["phone"].ToString(),
                        Mobile = contactRow["mobile"].ToString(),
                        EMail = contactRow["email"].ToString()
                    };
                    // A later row of the same type replaces an earlier one, so with two business
                    // rows the last one read wins.
                    if (CommonHelper.GetInt(contactRow["contactType"], 0) == PrivateContactType)
                        PrivateContact = contact;
                    else if (CommonHelper.GetInt(contactRow["contactType"], 0) == BusinessContactType)
                        BusinessContact = contact;
                }
            }

            // Reset before reading, so a reload drops the units of an earlier load; with no third
            // table the user ends up with none.
            OrganisationUnits = new Dictionary<Guid, OrganisationUnitPosition>();
            if (ds.Tables.Count > 2)
            {
                // Keyed by unit id, so a unit listed twice keeps the position from its last row.
                foreach (DataRow ouRow in ds.Tables[2].Rows)
                    OrganisationUnits[CommonHelper.GetGuid(ouRow["organisationUnit_id"])] = (OrganisationUnitPosition)CommonHelper.GetInt(ouRow["position"], 0);
            }
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // The using block disposes the DbAccess after the last contact is saved, or when an
            // exception escapes.
            using (var db = new DbAccess())
            {
                // A new user (UserID 0) is created in Mandator_Id under Logon; its id comes back in @user_id.
                var userId = new SqlParameter("@user_id", SqlDbType.Int) { Direction = ParameterDirection.InputOutput, Value = UserID };
                // An empty Mandator_Id falls back to the saving user's mandator, and null texts
                // and dates go as DBNull.
                int res = db.Execute("sp_SaveUserModel", new List<SqlParameter>
                {
                    userId,
                    new SqlParameter("@mandator_id", Mandator_Id == Guid.Empty ? currentUser.MandantId : Mandator_Id),
                    new SqlParameter("@descUserCn", (object)Logon ?? DBNull.Value),
                    new SqlParameter("@status", (int)UserStatus),
                    new SqlParameter("@statusStart", (object)UserStatusStart ?? DBNull.Value),
                    new SqlParameter("@tgAssignmentType", (int)TgAssignmentType),
                    new SqlParameter("@azureAD_id", (object)AzureId ?? DBNull.Value),
                    new SqlParameter("@firstname", (object)FirstName ?? DBNull.Value),
                    new SqlParameter("@lastname", (object)LastName ?? DBNull.Value),
                    new SqlParameter("@gender", (int)Gender),
                    new SqlParameter("@internalID", (object)InternalID ?? DBNull.Value),
                    new SqlParameter("@externalID", (object)ExternalID ?? DBNull.Value),
                    new SqlParameter("@birthday", (object)Birthday ?? DBNull.Value),
                    new SqlParameter("@changedBy_user_id", currentUser.UserId)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_SaveUserModel", res);
                // The output value replaces UserID before the later calls, so for a new user the
                // units and contacts are stored under the id just created; run after them, they
                // would use 0.
                UserID = Convert.ToInt32(userId.Value);
                // Only the unit ids, the dictionary keys, are passed, through DbUtil.Param, as
                // @organisationUnits.
                res = db.Execute("sp_SaveUserOrganisationUnits", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", UserID),
                    DbUtil.Param("@organisationUnits", OrganisationUnits.Keys)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_SaveUserOrganisationUnits", res);
                // Both contacts are written on every save, business first, each under its
                // contactType; if the first call fails it throws, and the private contact is not
                // written.
                SaveContact(db, BusinessContactType, BusinessContact);
                SaveContact(db, PrivateContactType, PrivateContact);
            }
        }

        /// <summary>
        /// Writes one contact under UserID with the caller's DbAccess, so it has to run after
        /// UserID is set from the user save.
        /// </summary>
        private void SaveContact(DbAccess db, int contactType, BOUser.ContactData contact)
        {
            // country goes as the enum's name, the string the load parses back, or as DBNull when
            // unset; null texts go as DBNull too.
            int res = db.Execute("sp_SaveUserContactData", new List<SqlParameter>
            {
                new SqlParameter("@user_id", UserID),
                new SqlParameter("@contactType", contactType),
                new SqlParameter("@streetname", (object)contact.Street ?? DBNull.Value),
                new SqlParameter("@streetnumber", (object)contact.Number ?? DBNull.Value),
                new SqlParameter("@zipcode", (object)contact.ZipCode ?? DBNull.Value),
                new SqlParameter("@town", (object)contact.Town ?? DBNull.Value),
                new SqlParameter("@country", contact.CountryValue.HasValue ? (object)contact.CountryValue.ToString() : DBNull.Value),
                new SqlParameter("@phone", (object)contact.Phone ?? DBNull.Value),
                new SqlParameter("@mobile", (object)contact.Mobile ?? DBNull.Value),
                new SqlParameter("@email", (object)contact.EMail ?? DBNull.Value)
            });
            // Throws with the procedure name and its return code, as the other calls here do.
            if (res != (int)DbAccess.ReturnCode.Success)
                throw new DatabaseException("sp_SaveUserContactData", res);
        }
    }
}
