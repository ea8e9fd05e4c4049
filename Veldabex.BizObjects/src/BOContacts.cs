/*
 * Creates, updates, reads, duplicates, reorders and deletes contact records, each with a name,
 * description, email, telephone number and optional photo file id, through stored procedures. Two
 * data paths are used. The DbAccess-based methods throw DatabaseException on a nonzero status
 * code. GetContactInfo and DuplicateContact use Dapper over Database.CreateConnection and return a
 * failed Result instead of throwing. The nested Contact class is the value object that these
 * methods read from and return. Every create and update call adds the photo id parameter only when
 * it is present and not Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    [Serializable]
    public class BOContacts
    {
        /// <summary>
        /// Serializable contact value object. Its Equals and GetHashCode compare all six fields, so
        /// two instances loaded separately with the same data are equal.
        /// </summary>
        [Serializable]
        public class Contact 
        {
            public Guid? Id { get; set; }

            [NotViewEquatableAttribute]
            public Guid? Foto_file_id { get; set; }

            public string Name { get; set; }
            public string Description { get; set; }
            public string Email { get; set; }
            public string TelephoneNumber { get; set; }

            public Contact() {} 

            /// <summary>
            /// Copy constructor: Guids are value types and strings are immutable, so the new
            /// instance shares no mutable state with the source.
            /// </summary>
            public Contact(Contact contact) {
                Id = contact.Id == null ? (Guid?)null : contact.Id;
                Foto_file_id = contact.Foto_file_id == null ? (Guid?)null : contact.Foto_file_id;
                Name = contact.Name;
                Description = contact.Description;
                Email = contact.Email;
                TelephoneNumber = contact.TelephoneNumber;
            }

            /// <summary>
            /// Treats a contact as empty when it is null or when every descriptive field is blank,
            /// ignoring Id. For example, a contact with an Id, Foto_file_id = Guid.Empty and all
            /// strings null or "" counts as empty.
            /// </summary>
            public static bool IsNullOrEmpty(Contact contact) 
            {
                return ( contact == null 
                    || ( 
                        (!contact.Foto_file_id.HasValue || contact.Foto_file_id.Value == Guid.Empty)
                        && string.IsNullOrEmpty(contact.Name) 
                        && string.IsNullOrEmpty(contact.Description) 
                        && string.IsNullOrEmpty(contact.TelephoneNumber) 
                        && string.IsNullOrEmpty(contact.Email)
                    )
                );
 
            }

            /// <summary>
            /// Value equality over Id, photo id and the four strings; the string and nullable-Guid
            /// comparisons are delegated to the ValueEquality helpers.
            /// </summary>
            public override bool Equals(object obj)
            {
                // Requires the exact same runtime type, so a derived instance never equals a plain
                // Contact even when every field matches.
                if (obj == null || !GetType().Equals(obj.GetType()))
                {
                    return false;
                }
                // Cast to the information type passed in
                Contact otherContactInfo = (Contact)obj;

                return
                (
                    Id.Equals(otherContactInfo.Id)       &&
                    
                    WELRODOR.Utils.ValueEquality.AreNullableGuidsEqual(Foto_file_id, otherContactInfo.Foto_file_id)          &&
                    WELRODOR.Utils.ValueEquality.AreStringsEqual(Name, otherContactInfo.Name)             &&
                    WELRODOR.Utils.ValueEquality.AreStringsEqual(Description, otherContactInfo.Description)    &&
                    WELRODOR.Utils.ValueEquality.AreStringsEqual(Email, otherContactInfo.Email)                &&
                    WELRODOR.Utils.ValueEquality.AreStringsEqual(TelephoneNumber, otherContactInfo.TelephoneNumber)
                );
            } // Equals(obj)

            /// <summary>
            /// Combines the hashes of the same six fields that Equals compares. Null strings are
            /// replaced by string.Empty so that a missing value does not throw.
            /// </summary>
            public override int GetHashCode() 
            {
                return WELRODOR.Utils.HashUtilities.CombineHashCodes(
                    Id.GetHashCode(),
                    Foto_file_id.GetHashCode(),
                    (Name ?? string.Empty).GetHashCode(),
                    (Description ?? string.Empty).GetHashCode(),
                    (Email ?? string.Empty).GetHashCode(),
                    (TelephoneNumber ?? string.Empty).GetHashCode()
                );
            } // GetHashCode()

        } // Contact

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOContacts));

        /// <summary>
        /// Inserts a new contact under the mandator and returns the Guid generated here. The
        /// contact can optionally be linked to an item and/or a topic area, whose parameters are
        /// sent only when a value is given.
        /// </summary>
        public static Guid CreateContact(Guid mandatorId, Contact contact, Guid? itemId, Guid? topicAreaId)
        {
            // The id is created on the client side so that it can be returned without reading
            // anything back from the procedure.
            Guid contactId = Guid.NewGuid();

            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id", contactId));
            paramList.Add(new SqlParameter("@mandator_id", mandatorId));
            paramList.Add(new SqlParameter("@name", contact.Name));
            paramList.Add(new SqlParameter("@description", contact.Description));
            paramList.Add(new SqlParameter("@telephoneNumber", contact.TelephoneNumber));
            paramList.Add(new SqlParameter("@email", contact.Email));
            
            // A photo id is sent only when it is non-null and not Guid.Empty; otherwise
            // @foto_file_id is omitted entirely.
            if (contact.Foto_file_id != null)
            {
                if (contact.Foto_file_id != Guid.Empty) 
                {   
                    paramList.Add(new SqlParameter("@foto_file_id", contact.Foto_file_id));  
                }
            }
            // Optional link parameters are left out rather than sent as NULL when absent.
            if (itemId != null) 
            {   
                paramList.Add(new SqlParameter("@item_id", itemId));  
            }

            if (topicAreaId != null) 
            {   
                paramList.Add(new SqlParameter("@topicArea_id", topicAreaId));  
            }

            DbAccess dbAccess = new DbAccess();
            try
            {
                int rc = dbAccess.Execute("sp_CreateContact", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_CreateContact", rc);
                }

                // Reached only when the procedure returned 0, so a returned id always refers to a
                // successful insert.
                return contactId;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Overwrites the text fields of the contact with the given id. As in creation, the photo
        /// parameter is omitted when there is no usable photo id.
        /// </summary>
        public static void UpdateContact(Guid id, Contact contact)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id", id));
            paramList.Add(new SqlParameter("@name", contact.Name));
            paramList.Add(new SqlParameter("@description", contact.Description));
            paramList.Add(new SqlParameter("@telephoneNumber", contact.TelephoneNumber));
            paramList.Add(new SqlParameter("@email", contact.Email));
            if (contact.Foto_file_id != null)
            {

                if (contact.Foto_file_id != Guid.Empty) 
                {   
                    paramList.Add(new SqlParameter("@foto_file_id", contact.Foto_file_id));  
                }
            }

            DbAccess dbAccess = new DbAccess();
            try
            {
                int rc = dbAccess.Execute("sp_UpdateContact", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_UpdateContact", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Loads one contact through Dapper and wraps the outcome in a Result, so the caller checks
        /// success instead of catching exceptions.
        /// </summary>
        public static Result<Contact> GetContactInfo(Guid? contactId) 
        {
            // Null and Guid.Empty ids are rejected before any connection is opened.
            if (contactId == null || contactId == Guid.Empty) 
            {
                return Result.Fail<Contact>("Can't return contact information for null or empty resource Id.");
            }

            string procName = "sp_GetContactInfo";
            using (var conn = Database.CreateConnection()) {
                conn.Open();
                try {
                    // Dapper maps result columns onto Contact properties by name; the query is
                    // buffered and runs as a stored procedure with the shared command timeout.
                    var results = conn.Query<Contact>(procName, new { id = contactId }, null, true, Database.CommandTimeout, CommandType.StoredProcedure).ToList();
                    // If several rows come back, only the first one is returned; no rows give a
                    // failed Result that names the id.
                    if (results.Count() > 0) {
                        return Result.Ok(results.FirstOrDefault());
                    } else {
                        return Result.Fail<Contact>(string.Format("No contact found with id: '{0}'", contactId.ToString()));
                    }
                } catch (SqlException e) { 
                    string msg = string.Format("SQL Exception occurred when executing '{0}'", procName);
                    log.Error(msg, e);
                    return Result.Fail<Contact>(msg);
                }
            }

        }

        /// <summary>
        /// Returns the single contact row linked to a topic area, or null when there is not exactly
        /// one row; for example, both zero rows and two rows yield null.
        /// </summary>
        public static DataRow GetContactOfTopicArea(Guid topicAreaId)
        {
            string proc = "sp_GetContactOfTopicArea";

            List<SqlParameter> paramList = new List<SqlParameter>() {
                new SqlParameter("@topicArea_id", topicAreaId)
            };

            try 
            {
                using (var dbAccess = new DbAccess())
                {
                    var table = dbAccess.GetDataSetRows(proc, paramList).Tables[0];
                    // Requiring exactly one row keeps the choice between several linked contacts
                    // from depending on row order.
                    if (table != null && table.Rows.Count == 1) 
                    {
                        return table.Rows[0];
                    }
                }
            } 
            catch (Exception e) 
            {
                // Any exception, not only SQL errors, is logged and reported as null, so callers
                // cannot tell a failure from "no contact".
                var msg = string.Format("SQL Exception occurred when executing '{0}'", proc);
                log.Error (msg, e);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Copies a contact in the database and returns the new contact's id, which the procedure
        /// reports through an output parameter.
        /// </summary>
        public static Result<Guid> DuplicateContact (Guid contactIdToDuplicate) 
        {
            if (contactIdToDuplicate == Guid.Empty)
            {
                return Result.Fail<Guid>("Can't duplicate a contact with an ID == Guid.Empty");
            }
                
                
            string proc = "sp_DuplicateContact";

            using (var conn = Database.CreateConnection()) 
            {
                conn.Open();
                // The input id is bound by name from the anonymous object, and the output
                // parameter is added to the same DynamicParameters bag.
                var parameters = new DynamicParameters(new { id = contactIdToDuplicate });
                string paramName = "@duplicate_id";
                // Declared as a Guid output parameter so that its value can be read from the
                // parameter bag after the call.
                parameters.Add(paramName, null, DbType.Guid, ParameterDirection.Output);
                try
                {
                    conn.Execute (proc, parameters, null, Database.CommandTimeout, CommandType.StoredProcedure);
                    // The output value can only be read after Execute has completed; reading it
                    // earlier would give no value.
                    return Result.Ok<Guid>(parameters.Get<Guid>(paramName));
                } 
                catch (SqlException e) 
                {
                    string msg = string.Format("SQL Exception occurred when executing '{0}'", proc);
                    log.Error(msg, e);
                    return Result.Fail<Guid>(msg);
                }
            }
        } // End DuplicateContact()


        /// <summary>
        /// Builds an in-memory table of contacts with fixed string columns, for consumers that
        /// expect a DataTable rather than Contact objects.
        /// </summary>
        public static DataTable ContactInfoToDataTable(List<Contact> contactInfo)
        {
            DataTable dtContactInfo = new DataTable();
            dtContactInfo.Columns.Add("name",typeof(string));
            dtContactInfo.Columns.Add("competence",typeof(string));
            dtContactInfo.Columns.Add("function",typeof(string));
            dtContactInfo.Columns.Add("telephoneNumber",typeof(string));
            dtContactInfo.Columns.Add("email",typeof(string));
            dtContactInfo.Columns.Add("foto_file_id",typeof(string));
            dtContactInfo.Columns.Add("description",typeof(string));


            // A null list yields the table with its columns but no rows, rather than null.
            if (contactInfo == null)
            {
                return dtContactInfo;
            }

            foreach (Contact theContactInfo in contactInfo)
            {
                DataRow drContactInfo = dtContactInfo.NewRow();
                drContactInfo["name"] = theContactInfo.Name;
                drContactInfo["telephoneNumber"] = theContactInfo.TelephoneNumber;
                drContactInfo["email"] = theContactInfo.Email;
                // The photo id is stored as text, with an empty string when the contact has none.
                drContactInfo["foto_file_id"] = (theContactInfo.Foto_file_id == null ? String.Empty : theContactInfo.Foto_file_id.Value.ToString());
                drContactInfo["description"] = theContactInfo.Description;
                dtContactInfo.Rows.Add(drContactInfo);
            }

            return dtContactInfo;

        }

        /// <summary>
        /// Inserts a mandator-level contact through sp_CreateVeldabexContact; the caller may supply
        /// the id or pass Guid.Empty to have one generated.
        /// </summary>
        public static void CreateVeldabexContact(Guid mandatorId, Guid veldabexContactId, Contact contact)
        {
            // The generated id is not returned, so a caller that passes Guid.Empty cannot learn
            // which id was used.
            if (veldabexContactId == Guid.Empty)
            {
                veldabexContactId = Guid.NewGuid();
            }

            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id", veldabexContactId));
            paramList.Add(new SqlParameter("@mandator_id", mandatorId));
            paramList.Add(new SqlParameter("@name", contact.Name));
            paramList.Add(new SqlParameter("@description", contact.Description));
            paramList.Add(new SqlParameter("@telephoneNumber", contact.TelephoneNumber));
            paramList.Add(new SqlParameter("@email", contact.Email));
            if (contact.Foto_file_id != null)
            {

                if (contact.Foto_file_id != Guid.Empty) 
                {   
                    paramList.Add(new SqlParameter("@foto_file_id", contact.Foto_file_id));  
                }
            }
            DbAccess dbAccess = new DbAccess();
            try
            {
                int rc = dbAccess.Execute("sp_CreateVeldabexContact", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_CreateVeldabexContact", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Uses the same sp_UpdateContact call as UpdateContact, keyed by contactId;
        /// veldabexContactId is not sent.
        /// </summary>
        public static void UpdateVeldabexContact(Guid veldabexContactId, Guid contactId, Contact contact)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id", contactId));
            paramList.Add(new SqlParameter("@name", contact.Name));
            paramList.Add(new SqlParameter("@description", contact.Description));
            paramList.Add(new SqlParameter("@telephoneNumber", contact.TelephoneNumber));
            paramList.Add(new SqlParameter("@email", contact.Email));
            // Same photo rule as the other writes: no parameter when the photo id is null or
            // empty.
            if (contact.Foto_file_id != null)
            {

                if (contact.Foto_file_id != Guid.Empty) 
                {   
                    paramList.Add(new SqlParameter("@foto_file_id", contact.Foto_file_id));  
                }
            }

            DbAccess dbAccess = new DbAccess();
            try
            {
                int rc = dbAccess.Execute("sp_UpdateContact", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_UpdateContact", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

        }

        /// <summary>
        /// Returns the mandator's contact rows from the first result table; the connection is
        /// closed in finally even when reading the table throws.
        /// </summary>
        public static DataTable GetVeldabexContacts(Guid mandatorId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                List<SqlParameter> paramList = new List<SqlParameter>();
                paramList.Add(new SqlParameter("@mandator_id",mandatorId));
                return dbAccess.GetDataSetRows("sp_GetVeldabexContacts",paramList).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

        }

        /// <summary>
        /// Removes the contact row through sp_DeleteVeldabexContactPhysical; a nonzero status code
        /// throws DatabaseException.
        /// </summary>
        public static void DeleteVeldabexContactPhysical(Guid id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id",id));
            try
            {
                int rc = dbAccess.Execute("sp_DeleteVeldabexContactPhysical", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_DeleteVeldabexContactPhysical", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Changes a contact's position within the mandator's list; direction is passed through
        /// unchanged for the procedure to interpret.
        /// </summary>
        public static void MoveVeldabexContact(Guid contact_id, Guid mandator_id, int direction)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id",contact_id));
            paramList.Add(new SqlParameter("@mandator_id",mandator_id));
            paramList.Add(new SqlParameter("@direction",direction));
            
            // Created inside try, so the null test in finally also covers the case where the
            // DbAccess constructor throws.
            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();
                dbAccess.Execute("sp_MoveVeldabexContact", paramList);
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }
    }
}
