/*
 * Reads and writes annotation rows and their links to items through stored procedures. Each public
 * method builds its SqlParameter list and hands it to one of two private helpers. Select returns
 * the first result table, and Execute runs a write. Both open a new DbAccess per call, throw
 * DatabaseException on a return code other than Success, and close the connection in a finally
 * block. The logger is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Files attached to items (a training's agenda, presentation, welcome page ...): the
    /// annotation rows and their assignment to items.
    /// </summary>
    public class BOAnnotations
    {
        /// <summary>
        /// Written to only by Execute, before it throws.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOAnnotations));

        /// <summary>
        /// What an attached file is for, as stored in annotationType_id.
        /// </summary>
        public enum AnnotationType
        {
            /// <summary>
            /// These numbers are what the rows store, so changing one changes the meaning of rows
            /// already saved.
            /// </summary>
            Agenda = 1,
            Presentation = 2,
            Welcome = 3
        }

        /// <summary>
        /// The annotations attached to the item (id, title, description, file_id, fileName,
        /// annotationType_id, node_id).
        /// </summary>
        public static DataTable GetAnnotations(Mandator mandator, Guid? itemId)
        {
            // A null itemId is sent as DBNull.Value, because SqlParameter needs DBNull to pass SQL
            // NULL.
            return Select("sp_GetAnnotations", new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator.Id },
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = (object)itemId ?? DBNull.Value }
            });
        }

        /// <summary>
        /// The annotations of a training that its learner may see (Title, File_Id,
        /// AnnotationType_id ...).
        /// </summary>
        public static DataTable GetTrainingAnnotationsForLearner(Mandator mandator, Guid trainingId, int userId)
        {
            return Select("sp_GetTrainingAnnotationsForLearner", new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator.Id },
                new SqlParameter("@training_id", SqlDbType.UniqueIdentifier) { Value = trainingId },
                new SqlParameter("@user_id", SqlDbType.Int) { Value = userId }
            });
        }

        /// <summary>
        /// One annotation's row, null when there is none.
        /// </summary>
        public static DataRow GetAnnotation(Guid id)
        {
            // Only the first row is used; an id with no row gives an empty table and so null.
            DataTable table = Select("sp_GetAnnotation", new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id }
            });
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// Inserts or updates the annotation row.
        /// </summary>
        public static void SaveAnnotation(int userId, Guid mandatorId, Guid id, string title, string description, Guid? fileId, AnnotationType annotationType, int? nodeId)
        {
            // Each nullable argument becomes DBNull.Value when empty. Unlike the readers, this
            // takes the mandator's id rather than a Mandator, and the acting user goes to
            // @current_user_id.
            Execute("sp_SaveAnnotation", new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId },
                new SqlParameter("@title", SqlDbType.NVarChar) { Value = (object)title ?? DBNull.Value },
                new SqlParameter("@description", SqlDbType.NVarChar) { Value = (object)description ?? DBNull.Value },
                new SqlParameter("@file_id", SqlDbType.UniqueIdentifier) { Value = (object)fileId ?? DBNull.Value },
                new SqlParameter("@annotationType_id", SqlDbType.Int) { Value = (int)annotationType },
                new SqlParameter("@node_id", SqlDbType.Int) { Value = (object)nodeId ?? DBNull.Value },
                new SqlParameter("@current_user_id", SqlDbType.Int) { Value = userId }
            });
        }

        /// <summary>
        /// Uses the same parameter builder as RemoveAnnotationFromItem, so both procedures get
        /// identical names and types.
        /// </summary>
        public static void AssignAnnotationToItem(Guid itemId, Guid annotationId)
        {
            Execute("sp_AssignAnnotationToItem", ItemAnnotationParameters(itemId, annotationId));
        }

        public static void RemoveAnnotationFromItem(Guid itemId, Guid annotationId)
        {
            Execute("sp_RemoveAnnotationFromItem", ItemAnnotationParameters(itemId, annotationId));
        }

        /// <summary>
        /// A fresh list is built on each call because a SqlParameter can belong to only one
        /// SqlParameterCollection at a time.
        /// </summary>
        private static List<SqlParameter> ItemAnnotationParameters(Guid itemId, Guid annotationId)
        {
            return new List<SqlParameter>
            {
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
                new SqlParameter("@annotation_id", SqlDbType.UniqueIdentifier) { Value = annotationId }
            };
        }

        private static DataTable Select(string procedure, List<SqlParameter> parameters)
        {
            DbAccess db = new DbAccess();
            try
            {
                DataSet ds;
                int res = db.GetDataSetRows(out ds, procedure, parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading annotations", procedure, res);
                // The returned DataTable stays usable after the finally block closes the
                // connection, because a DataSet holds its rows disconnected.
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        private static void Execute(string procedure, List<SqlParameter> parameters)
        {
            DbAccess db = new DbAccess();
            try
            {
                int res = db.Execute(procedure, parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                {
                    // The return code is logged here so it is recorded even when a caller catches
                    // the exception.
                    log.ErrorFormat("{0} returned {1}", procedure, res);
                    throw new DatabaseException("Error saving annotations", procedure, res);
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }
    }
}
