using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A mail burst: one mail written once and sent to many recipients (the info mails of a
    /// training's user list), kept with its recipients.
    /// </summary>
    public static class BOMailBurst
    {
        /// <summary>
        /// Records a mail burst and gives its id.
        /// </summary>
        public static Guid RegisterMailBurst(Guid mandator_id, int? sentBy_user_id, string generatorCodeKey, string subject, string body,
            string attachmentNames, DateTime sendDate, bool isHtml, Guid? context_id)
        {
            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_RegisterMailBurst", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandator_id),
                    new SqlParameter("@sentBy_user_id", SqlDbType.Int) { Value = (object)sentBy_user_id ?? DBNull.Value },
                    new SqlParameter("@generatorCodeKey", generatorCodeKey),
                    new SqlParameter("@subject", (object)subject ?? DBNull.Value),
                    new SqlParameter("@body", (object)body ?? DBNull.Value),
                    new SqlParameter("@attachmentNames", (object)attachmentNames ?? DBNull.Value),
                    new SqlParameter("@sendDate", sendDate),
                    new SqlParameter("@isHtml", isHtml),
                    new SqlParameter("@context_id", SqlDbType.UniqueIdentifier) { Value = (object)context_id ?? DBNull.Value }
                });
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? CommonHelper.GetGuid(ds.Tables[0].Rows[0]["id"]) : Guid.Empty;
            }
        }

        /// <summary>
        /// Records an address a mail of the burst was sent to.
        /// </summary>
        public static void AddMailBurstRecipient(Guid mailBurst_id, string email)
        {
            using (DbAccess db = new DbAccess())
            {
                db.Execute("sp_AddMailBurstRecipient", new List<SqlParameter>
                {
                    new SqlParameter("@mailBurst_id", mailBurst_id),
                    new SqlParameter("@email", email)
                });
            }
        }
    }
}
