/*
 * Maps certificate operations onto stored procedures: creating, previewing, updating, reading,
 * paged and sorted listing, deleting, copying, logo handling, and fetching an issued certificate
 * for printing. Each static method builds its own SqlParameter list, opens a new DbAccess and
 * closes it in a finally block, so nothing is shared between calls. Most procedures report through
 * an integer return code, which the methods turn into an exception, null, Guid.Empty or false.
 * Copy composes the others: it reads with Select, checks access, writes with New and carries the
 * logo over with AddOrUpdateLogo. DetermineSortSpec turns a column caption into the SortSpec that
 * GetCertificates sends as its sort order.
 */
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Veldabex.BizObjects
{
    public class BOCertificates
    {
        [Serializable]
        public enum SortSpec {
            Undef = -1,
            NameAsc = 0,
            NameDesc,
            TypeAsc,
            TypeDesc,
            CreatedByAsc,
            CreatedByDesc,
            MandatorNameAsc,
            MandatorNameDesc,
            ModifierNameASC,
            ModifierNameDESC,
            ModifiedDateAsc,
            ModifiedDateDesc
        };

        /// <summary>
        /// These values are sent to the database as ints, so the explicit numbers must stay stable.
        /// </summary>
        public enum CertificateType { Theme = 0, Test = 1, Training = 2, Module = 3, Video = 4 };

        /// <summary>
        /// Maps a grid column caption and a direction to a sort order. A null caption gives NameAsc
        /// whatever the direction, and an unrecognised caption also starts at NameAsc. For example,
        /// ":AdminTool.General.CreatorName" with "desc" starts at CreatedByAsc (4) and ends at
        /// CreatedByDesc (5).
        /// </summary>
        public static SortSpec DetermineSortSpec(string caption, string ascDesc) {
            //Default sorting
            var sortOrder = SortSpec.NameAsc;
            if (caption != null) {
                switch (caption) {
                    case ":capCertificateName":
                        sortOrder = SortSpec.NameAsc;
                        break;
                    case ":AdminTool.General.Caption.Type":
                        sortOrder = SortSpec.TypeAsc;
                        break;
                    case ":AdminTool.General.CreatorName":
                        sortOrder = SortSpec.CreatedByAsc;
                        break;
                    case ":AdminTool.General.ModifierName":
                        sortOrder = SortSpec.ModifierNameASC;
                        break;
                }
                // Only the exact lowercase string "desc" moves to the descending member. An
                // unrecognised caption with "desc" gives NameDesc.
                if (ascDesc.Equals("desc")) {
                    sortOrder++;
                }
            }
            return sortOrder;
        }

        /// <summary>
        /// Runs the procedure through GetDataSetRows and only disposes the returned DataSet;
        /// nothing in it is read and no return code is checked.
        /// </summary>
        public static void SavePreviewLogo(Guid certificate_id, Guid image_id)
        {
            DbAccess db = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@certificate_id", certificate_id));
            parameters.Add(new SqlParameter("@image_id", image_id));

            DataSet result = null;
            try
            {
                result = db.GetDataSetRows("sp_AddCertficiatePreviewLogo", parameters);
            }
            finally
            {
                if (result != null)
                    result.Dispose();

                db.CloseConnection();
            }
        }

        public static Guid Preview(
            Guid mandator_id,
            string name,
            string description,
            string html,
            int? currentUserId,
            CertificateType? certificateType,
            bool isGlobal
        )
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@name", name));
            parameters.Add(new SqlParameter("@description", description));
            // The HTML is bound as SqlDbType.Text with Size set to the string length. A null html
            // throws at this line, before any database call.
            var htmlParameter = new SqlParameter("@html", SqlDbType.Text);
            htmlParameter.Size = html.Length;
            htmlParameter.Value = html;
            parameters.Add(htmlParameter);
            // A missing user id or type is still sent, as a typed Int parameter with no value.
            parameters.Add(currentUserId.HasValue ? new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId.Value } : new SqlParameter("@current_user_id", SqlDbType.Int));
            parameters.Add(certificateType.HasValue
                ? new SqlParameter("@certificateType", ((int)certificateType.Value).ToString())
                : new SqlParameter("@certificateType", SqlDbType.Int));
            parameters.Add(new SqlParameter("@isGlobal", isGlobal ? 1 : 0));

            var db = new DbAccess();
            try
            {
                DataSet result;
                int returnCode = db.GetDataSetRows(out result, "sp_CreateCertificatePreview", parameters);

                // Any nonzero return code becomes a DatabaseException carrying the procedure name
                // and code. On zero, the first cell of the first row is taken as the new preview's
                // id.
                if (returnCode != 0)
                {
                    throw new DatabaseException("sp_CreateCertificatePreview", returnCode);
                }

                var id = (Guid)result.Tables[0].Rows[0][0];

                return id;
            }
            finally
            {
                db.CloseConnection();
            }
        }
        
        /// <summary>
        /// Creates a certificate and returns the id the procedure reports in the first cell of its
        /// first row. Throws DatabaseException on a nonzero return code.
        /// </summary>
        public static Guid New(
            Guid mandator_id, 
            string name, 
            string description, 
            string html, 
            int? currentUserId, 
            CertificateType? certificateType, 
            bool isGlobal
        )
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@name", name));
            parameters.Add(new SqlParameter("@description", description));
            parameters.Add(new SqlParameter("@html", html));
            // One variable is reused for three parameters. Each parameter is added to the list
            // before the variable is pointed at the next one, so all three stay in the list.
            var currentUserIdParameter = new SqlParameter("@current_user_id", SqlDbType.Int);
            // A null user id leaves the Int parameter without a value; @current_user_id is not
            // omitted.
            if (currentUserId != null)
            {
                currentUserIdParameter.Value = currentUserId;
            }
            parameters.Add(currentUserIdParameter);
            currentUserIdParameter = new SqlParameter("@certificateType", SqlDbType.Int);
            if (certificateType != null)
            {
                currentUserIdParameter.Value = (int)certificateType.Value;
            }
            parameters.Add(currentUserIdParameter);
            currentUserIdParameter = new SqlParameter("@isGlobal", SqlDbType.Int);
            // isGlobal travels as the int 1 or 0.
            currentUserIdParameter.Value = isGlobal ? 1 : 0;
            parameters.Add(currentUserIdParameter);

            var db = new DbAccess();
            try
            {
                DataSet result;
                int returnCode = db.GetDataSetRows(out result, "sp_CreateCertificate", parameters);

                if (returnCode != 0)
                {
                    throw new DatabaseException("sp_CreateCertificate", returnCode);
                }

                var id = (Guid)result.Tables[0].Rows[0][0];

                return id;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Takes the same arguments as New, except that id replaces mandator_id. Returns nothing on
        /// success and throws DatabaseException on a nonzero return code.
        /// </summary>
        public static void Update(Guid id, string name, string description, string html, int? currentUserId, CertificateType? certificateType, bool isGlobal)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", id));
            parameters.Add(new SqlParameter("@name", name));
            parameters.Add(new SqlParameter("@description", description));
            parameters.Add(new SqlParameter("@html", html));
            var currentUserIdParameter = new SqlParameter("@current_user_id", SqlDbType.Int);
            if (currentUserId != null)
            {
                currentUserIdParameter.Value = currentUserId;
            }
            parameters.Add(currentUserIdParameter);
            currentUserIdParameter = new SqlParameter("@certificateType", SqlDbType.Int);
            if (certificateType != null)
            {
                currentUserIdParameter.Value = (int)certificateType.Value;
            }
            parameters.Add(currentUserIdParameter);
            currentUserIdParameter = new SqlParameter("@isGlobal", SqlDbType.Int);
            currentUserIdParameter.Value = isGlobal ? 1 : 0;
            parameters.Add(currentUserIdParameter);

            var db = new DbAccess();
            try
            {
                DataSet result;
                int returnCode = db.GetDataSetRows(out result, "sp_UpdateCertificate", parameters);

                if (returnCode != 0)
                {
                    throw new DatabaseException("sp_UpdateCertificate", returnCode);
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// The convenience overloads all funnel into Select(id, version, preview). SelectPreview
        /// sets preview, while Select(id) asks for no specific version.
        /// </summary>
        public static DataRow SelectPreview(Guid id)
        {
            return Select(id, null, true);
        }
        public static DataRow Select(Guid id)
        {
            return Select(id, null);
        }

        public static DataRow Select(Guid id, int? version)
        {
            return Select(id, version, false);
        }

        public static DataRow Select(Guid id, int? version, bool preview)
        {
	        var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", id));
            // A null version is sent as an Int parameter with no value. @preview is added only
            // when true, so a normal read never sends it.
            parameters.Add(version != null ? new SqlParameter("@version", version) : new SqlParameter("@version", SqlDbType.Int));
            if (preview)
            {
                parameters.Add(new SqlParameter("@preview", 1));
            }

            var db = new DbAccess();
            try
            {
                DataSet result;
                var returnCode = db.GetDataSetRows(out result, "sp_GetCertificate", parameters);

                // Null is returned unless the code is zero and the first table holds exactly one
                // row. Zero rows and several rows both count as not found.
                if (returnCode != 0 || result.Tables[0].Rows.Count != 1)
                {
                    return null;
                }

                return result.Tables[0].Rows[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Looks a certificate up by mandator and creation id, using the same exactly-one-row rule
        /// as Select.
        /// </summary>
        public static DataRow Select(Guid mandator_id, Guid creation_id)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@creation_id", creation_id));
            
            var db = new DbAccess();
            try
            {
                DataSet result;
                var returnCode = db.GetDataSetRows(out result, "sp_GetCertificateByCreationId", parameters);

                if (returnCode != 0 || result.Tables[0].Rows.Count != 1)
                {
                    return null;
                }

                return result.Tables[0].Rows[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Shorter overload that passes null for the lastModifiedBy and name filters.
        /// </summary>
        public static DataTable GetCertificates(
            Guid mandator_id, bool multiMandator, CertificateType? certificateType, 
            SortSpec sortOrder, int cursorPos, int? maxRecords, ref int maxRecordsInDatabase, 
            bool includeDeleted = false)
        {
            return GetCertificates(mandator_id, multiMandator, certificateType, null, null, sortOrder, cursorPos, maxRecords, ref maxRecordsInDatabase, includeDeleted);
        }

        /// <summary>
        /// Lists one page of certificates and reports the total count through maxRecordsInDatabase.
        /// </summary>
        public static DataTable GetCertificates(
            Guid mandator_id, bool multiMandator, CertificateType? certificateType,
            string lastModifiedBy, string name,
            SortSpec sortOrder, int cursorPos, int? maxRecords, ref int maxRecordsInDatabase,
            bool includeDeleted = false)
        {
            var db = new DbAccess();

            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            if (certificateType != null)
            {
                parameters.Add(new SqlParameter("@certificateType", (int)certificateType.Value));
            }
            parameters.Add(new SqlParameter("@sortOrder", (int)sortOrder));
            parameters.Add(new SqlParameter("@cursorPos", cursorPos));
            // Both null and -1 omit @recordsPerPage. For example, maxRecords 20 with cursorPos 40
            // sends both values.
            if (maxRecords != null && maxRecords != -1)
            {
                parameters.Add(new SqlParameter("@recordsPerPage", maxRecords));
            }
            parameters.Add(new SqlParameter("@multiMandator", Convert.ToInt32(multiMandator)));
            // Output parameter for the total row count; it is read only after the procedure has
            // run.
            var outputParameter = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            outputParameter.Direction = ParameterDirection.Output;
            parameters.Add(outputParameter);
            // Text filters are added only when non-empty, so an empty string and null behave
            // alike.
            if (!string.IsNullOrEmpty(lastModifiedBy))
            {
                parameters.Add(new SqlParameter("@lastModifiedBy", lastModifiedBy));
            }
            if (!string.IsNullOrEmpty(name))
            {
                parameters.Add(new SqlParameter("@name", name));
            }
            parameters.Add(new SqlParameter("@includeDeleted", Convert.ToInt32(includeDeleted)));
            DataSet result = null;
            try
            {
                result = db.GetDataSetRows("sp_GetCertificates", parameters);

                // The count is copied into the ref argument before the table check, so the
                // caller's count is updated even when no table comes back.
                maxRecordsInDatabase = Convert.ToInt32(outputParameter.Value);

                // Returns the first table; a null data set or one without tables falls through to
                // return null.
                if (result != null && result.Tables.Count > 0)
                {
                    return result.Tables[0];
                }
            }
            finally
            {
                if (result != null)
                    result.Dispose();

                db.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// True only for a zero return code; the data set is not used.
        /// </summary>
        public static bool Delete(Guid id, int userId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", id));
            parameters.Add(new SqlParameter("@current_user_id", userId));

            var db = new DbAccess();
            try
            {
                DataSet result;
                int returnCode = db.GetDataSetRows(out result, "sp_DeleteCertificate", parameters);

                return returnCode == 0;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Stores data as the certificate's logo and returns the id from the first cell of the
        /// first row, or Guid.Empty on a nonzero return code.
        /// </summary>
        public static Guid AddOrUpdateLogo(Guid id, Guid mandator_id, int userId, string mimeType, byte[] data)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", id));
            parameters.Add(new SqlParameter("@mimeType", mimeType));
            var dataParameter = new SqlParameter("@data", SqlDbType.Image);
            // Size and @filesize both come from the array length, so a 2048-byte image sends 2048
            // for each.
            dataParameter.Size = data.GetLength(0);
            dataParameter.Value = data;
            parameters.Add(dataParameter);
            parameters.Add(new SqlParameter("@filesize", data.Length));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@filename", ""));
            parameters.Add(new SqlParameter("@user_id", userId));

            var db = new DbAccess();
            try
            {
                DataSet result;
                int returnCode = db.GetDataSetRows(out result, "sp_ApplyLogoToCertificate", parameters);

                if (returnCode != 0)
                {
                    return Guid.Empty;
                }

                return (Guid)result.Tables[0].Rows[0][0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Links an existing image to a certificate through sp_UpdateCertificateLogo; no return
        /// value is checked.
        /// </summary>
        public static void UpdatePreviewLogo(Guid imageId, Guid certificateId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@certificate_id", certificateId));
            parameters.Add(new SqlParameter("@image_id", imageId));

            var db = new DbAccess();
            try
            {
                db.Execute("sp_UpdateCertificateLogo", parameters);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// True only when sp_RemoveLogoFromCertificate returns zero.
        /// </summary>
        public static bool RemoveLogo(Guid id)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", id));

            var db = new DbAccess();
            try
            {
                DataSet result;
                int returnCode = db.GetDataSetRows(out result, "sp_RemoveLogoFromCertificate", parameters);

                return returnCode == 0;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <returns>
        /// 0: Success
        /// 1: Copy failed, certificate not found
        /// 2: Copy failed, no access to certificate
        /// </returns>
        public static int Copy(
            Guid certificateId,
            string template4Title,
            AppUser currentUser)
        {
            // Reads the current version of the source. A missing row gives code 1 before anything
            // is written.
            var dataRow = Select(certificateId);

            if (dataRow == null)
            {
                return 1;
            }

            // Access rule: a non-global certificate may only be copied within the user's own
            // mandator, while a global one passes for any mandator.
            if (CommonHelper.GetInt(dataRow["isGlobal"], 0) == 0
                && CommonHelper.GetGuid(dataRow["mandator_id"]) != currentUser.MandantId)
            {
                return 2;
            }
            
            // template4Title is a format string whose {0} receives the source name. For example,
            // "Copy of {0}" with "Basics" gives "Copy of Basics".
            var name = String.Format(template4Title, dataRow["name"]);
            var description = dataRow["description"].ToString();
            var html = dataRow["html"].ToString();
            var certificateType = (CertificateType?)CommonHelper.GetInt(dataRow["certificateType"]);
            // The copy is never global, whatever the source was, and belongs to the current user's
            // mandator.
            var isGlobal = false;
            
            var newCertificateId = New(currentUser.MandantId, name, description, html, currentUser.UserId, certificateType, isGlobal);
            
            // The logo is copied only when the source has an image id and its file row is found.
            // The bytes go through AddOrUpdateLogo, and its returned id is not used.
            var imageId = CommonHelper.GetGuid(dataRow["image_id"]);
            
            if (imageId != Guid.Empty)
            {
                var fileRow = BOFiles.SelectFile(imageId);
                if (fileRow != null)
                {
                    AddOrUpdateLogo(newCertificateId, currentUser.Mandator.Id, currentUser.UserId, fileRow["mimeType"].ToString(), (byte[])fileRow["filedata"]);
                }
            }

            // The log text includes "global " only when the source is global and belongs to
            // another mandator, giving e.g. "Copy of global certificate name = 'Basics' was
            // created."
            var copyTextPart = (CommonHelper.GetBool(dataRow["isGlobal"], false) && CommonHelper.GetGuid(dataRow["mandator_id"]) != currentUser.MandantId) ? "global " : "";
            currentUser.LogAction(EnumAction.ActNewCertificate, string.Format("Copy of {1}certificate name = '{0}' was created.", dataRow["name"], copyTextPart), 0, newCertificateId);

            return 0;
        }

        /// <summary>
        /// True only when running fn_CertificateLogoExists through Execute yields exactly 1.
        /// </summary>
        public static bool CertificateLogoExists(Guid image_id)
        {
	        var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@image_id", image_id));

            var db = new DbAccess();
            try
            {
                return db.Execute("fn_CertificateLogoExists", parameters) == 1;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Same pattern: true only when Execute on fn_CertificateAssignedToItems yields exactly 1.
        /// </summary>
        public static bool CertificateAssignedToItems(Guid certificate_id)
        {
	        var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@certificate_id", certificate_id));

            var db = new DbAccess();
            try
            {
                return db.Execute("fn_CertificateAssignedToItems", parameters) == 1;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// PrintCertificate is the only entry point that asks the procedure to update the print
        /// date; the other two read without that flag.
        /// </summary>
        public static DataRow PrintCertificate(Guid userItemCertificate_id)
        {
            return GetCertificate(userItemCertificate_id, null, true);
        }

        public static DataRow GetCertificate(Guid userItemCertificate_id)
        {
            return GetCertificate(userItemCertificate_id, null, false);
        }

        public static DataRow GetCertificateBySession(Guid session_id)
        {
            return GetCertificate(null, session_id, false);
        }


        /// <summary>
        /// The public wrappers each supply exactly one of the two ids. A null id is left out of the
        /// parameter list rather than sent empty.
        /// </summary>
        private static DataRow GetCertificate(
	        Guid? userItemCertificate_id,
	        Guid? session_id,
	        bool updatePrintDate)
        {
	        var parameters = new List<SqlParameter>();
            if (userItemCertificate_id != null)
            {
                parameters.Add(new SqlParameter("@userItemCertificate_id", userItemCertificate_id));
            }
            if (session_id != null)
            {
                parameters.Add(new SqlParameter("@session_id", session_id));
            }
            parameters.Add(new SqlParameter("@updatePrintDate", Convert.ToInt32(updatePrintDate)));

            var db = new DbAccess();
            try
            {
                DataSet result;
                // The return code is not inspected. The first row of the first table is returned
                // if present, otherwise null.
                var returnCode = db.GetDataSetRows(out result, "sp_PrintCertificate", parameters);

                if (result != null && result.Tables.Count > 0 && result.Tables[0].Rows.Count > 0)
                {
                    return result.Tables[0].Rows[0];
                }

                return null;
            }
            finally
            {
                db.CloseConnection();
            }
        }
    }
}
