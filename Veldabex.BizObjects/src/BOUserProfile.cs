/*
 * Static data-access helpers for user profile properties, profile categories and property types,
 * each running one stored procedure through a new DbAccess. Every method builds a SqlParameter
 * list, calls GetDataSetRows, and throws DatabaseException with the procedure name and return code
 * when that code is non-zero. The connection is closed in a finally block, so it is released
 * whether the call returns or throws. Reads hand back the first table of the result. The
 * property-type table is cached in a static field after its first successful load and is then
 * searched by GetPropertyTypeId.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.BizObjects.Exceptions;

namespace Veldabex.BizObjects
{
    public class BOUserProfile
    {
        public enum PropertyType
        {
            Image = 0,
            Thumbnail,
            FreeText
        };

        /// <summary>
        /// Inserts one property row for a user, selected by numeric type id, with free text and an
        /// optional file reference.
        /// </summary>
        public static int CreateUserProperty(int userId, int typeId, string text, Guid fileId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@user_id", userId));
            commandParameters.Add(new SqlParameter("@type_id", typeId));
            commandParameters.Add(new SqlParameter("@text", text));
            // Guid.Empty means "no file": the @file_id parameter is left out of the call rather
            // than sent with an empty value.
            if (fileId != Guid.Empty)
            {
                commandParameters.Add(new SqlParameter("@file_id", fileId));
            }
            
            DataSet ds;
            int ret;

            try
            {
                ret = db.GetDataSetRows(out ds, "sp_CreateUserProperty", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_CreateUserProperty", ret);
                }
            }
            finally
            {
                db.CloseConnection();
            }
            // Only reached when ret is 0, so a caller always receives 0 and learns of failures
            // through DatabaseException instead.
            return ret;
        }

        /// <summary>
        /// Same pattern as CreateUserProperty, but the row is addressed by its Guid id; user and
        /// type are not sent, so only text and file can change.
        /// </summary>
        public static int UpdateUserProperty(Guid id, string text, Guid fileId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@id", id));
            commandParameters.Add(new SqlParameter("@text", text));
            if (fileId != Guid.Empty)
            {
                commandParameters.Add(new SqlParameter("@file_id", fileId));
            }
            
            DataSet ds;
            int ret;

            try
            {
                ret = db.GetDataSetRows(out ds, "sp_UpdateUserProperty", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_UpdateUserProperty", ret);
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return ret;
        }

        public static void DeleteUserPropertyPhysical(int userId, Guid propertyId)
        {
            DeleteUserPropertiesPhysical(userId, propertyId, null);
        }

        public static void DeleteUserPropertiesPhysical(int userId, Guid? propertyId, PropertyType? type)
        {
            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@user_id", userId));

            if (propertyId.HasValue)
            {
                commandParameters.Add(new SqlParameter("@property_id", propertyId.Value));
            }
            if (type.HasValue)
            {
                commandParameters.Add(new SqlParameter("@typeName", type.Value.ToString()));
            }

            DbAccess db = new DbAccess();

            int ret = 60;
            try
            {
                DataSet ds;
                ret = db.GetDataSetRows(out ds, "sp_DeleteUserPropertiesPhysical", commandParameters);
                if (ret != 0)
                {
                    throw new DatabaseException("sp_DeleteUserPropertiesPhysical", ret);
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Shared by every caller for the life of the process and never reset in this class, so
        /// type rows changed in the database after the first load are not seen here.
        /// </summary>
        private static DataTable _userPropertyTypes = null;

        /// <summary>
        /// The query runs with no parameters and only while the cache is empty. If it throws, the
        /// field stays null and the next call queries again.
        /// </summary>
        public static DataTable GetSpecialUserPropertyTypes()
        {
            if (_userPropertyTypes == null)
            {
                DbAccess db = new DbAccess();

                List<SqlParameter> commandParameters = new List<SqlParameter>();
                try
                {
                    DataSet ds;
                    int ret = db.GetDataSetRows(out ds, "sp_GetAllUserPropertyTypes", commandParameters);

                    if (ret != 0)
                    {
                        throw new DatabaseException("sp_GetAllUserPropertyTypes", ret);
                    }
                    // Assigned only after the return-code check passes, so a failed call never
                    // leaves a partial result in the cache.
                    _userPropertyTypes = ds.Tables[0];
                }
                finally
                {
                    db.CloseConnection();
                }
            }

            return _userPropertyTypes;
        }

        /// <summary>
        /// Unlike the Mandator-based overloads below, this one takes the mandator as a raw Guid.
        /// </summary>
        public static DataTable GetUserPropertiesByCategory(Guid mandator_id, int userId, int typeId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@user_id", userId));
            commandParameters.Add(new SqlParameter("@type_id", typeId));
            commandParameters.Add(new SqlParameter("@mandator_id", mandator_id));

            try
            {
                DataSet ds;
                int ret = db.GetDataSetRows(out ds, "sp_GetUserPropertiesByCategory", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_GetUserPropertiesByCategory", ret);
                }
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }
        /// <summary>
        /// The mode value is passed through unchanged; mandator.Id is read while the parameters are
        /// built, before the query runs.
        /// </summary>
        public static DataTable GetUserProfileCategories(Mandator mandator, int userId, int mode)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@user_id", userId));
            commandParameters.Add(new SqlParameter("@mode", mode));
            commandParameters.Add(new SqlParameter("@mandator_id", mandator.Id));

            try
            {
                DataSet ds;
                int ret = db.GetDataSetRows(out ds, "sp_GetUserProfileCategoryTypes", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_GetUserProfileCategoryTypes", ret);
                }
                return ds.Tables[0];
            }
            finally
            {

                db.CloseConnection();
            }
        }
        /// <summary>
        /// Returns the first result table for the user; no mandator is sent, so rows are not
        /// narrowed by mandator here.
        /// </summary>
        public static DataTable GetUserProfilePersonalData(int userId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@user_id", userId));

            try
            {
                DataSet ds;
                int ret = db.GetDataSetRows(out ds, "sp_GetUserProfilePersonalData", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_GetUserProfilePersonalData", ret);
                }
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Looks up sub items for one category id, typically one taken from the table
        /// GetUserProfileCategories returns.
        /// </summary>
        public static DataTable GetUserProfileCategorieSubItemsByCat(int categoryId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@category_id", categoryId));

            try
            {
                DataSet ds;
                int ret = db.GetDataSetRows(out ds, "sp_GetUserProfileCategorySubItems", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_GetUserProfileCategorySubItems", ret);
                }
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns properties for all users of one mandator, with no user or type filter.
        /// </summary>
        public static DataTable GetUserPropertiesByMandator(Guid mandatorId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@mandator_id", mandatorId));

            try
            {
                DataSet ds;
                int ret = db.GetDataSetRows(out ds, "sp_GetUserPropertiesByMandator", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_GetUserPropertiesByMandator", ret);
                }
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// The type is sent by name, not by numeric id, so no prior GetPropertyTypeId lookup is
        /// needed.
        /// </summary>
        public static DataTable GetUserPropertiesByType(Mandator mandator, int userId, PropertyType type)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> commandParameters = new List<SqlParameter>();
            commandParameters.Add(new SqlParameter("@user_id", userId));
            commandParameters.Add(new SqlParameter("@typeName", type.ToString()));
            commandParameters.Add(new SqlParameter("@mandator_id", mandator.Id));

            try
            {
                DataSet ds;
                int ret = db.GetDataSetRows(out ds, "sp_GetUserPropertiesByType", commandParameters);

                if (ret != 0)
                {
                    throw new DatabaseException("sp_GetUserPropertiesByType", ret);
                }
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// The thumbnail flag selects the property type. For example, true gives "Thumbnail", the
        /// first matching row's file_id is read, and BOFiles.SelectFile loads that file's row. Null
        /// comes back when no row matches or its file id is empty.
        /// </summary>
        public static DataRow GetUserImageFile(Mandator mandator, int user_id, bool thumbnail)
        {
            PropertyType type = (thumbnail == true) ? PropertyType.Thumbnail : PropertyType.Image;

            DataTable dt = GetUserPropertiesByType(mandator, user_id, type);

            // Only the first row is used; if a user has several image rows, the order the
            // procedure returns decides which file is loaded.
            if (dt.Rows.Count > 0)
            {
                Guid fileId = CommonHelper.GetGuid(dt.Rows[0]["file_id"]);
                // An empty Guid here is treated as "no image", matching the way the create and
                // update methods omit @file_id for Guid.Empty.
                if (fileId != Guid.Empty)
                {
                    return BOFiles.SelectFile(fileId);
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the cached type table with a DataTable.Select filter rather than a database
        /// call. For the Image type the filter reads "mandator_id = '&lt;guid&gt;' and codekey =
        /// 'Image'", with both values quoted as strings.
        /// </summary>
        public static int GetPropertyTypeId(Guid mandator_id, PropertyType propertyType)
        {
            DataRow[] rows = BOUserProfile.GetSpecialUserPropertyTypes().Select(
                String.Format("mandator_id = '{0}' and codekey = '{1}'", mandator_id, propertyType.ToString()));

            if (rows.Length > 0)
            {
                // A direct (int) unboxing cast requires the id column to hold Int32 values; any
                // other numeric column type would raise InvalidCastException.
                return (int)rows[0]["id"];
            }

            // A missing type raises a plain Exception rather than DatabaseException, so callers
            // catching only DatabaseException will not see it.
            throw new Exception("Property not found!");
        }
    }
}
