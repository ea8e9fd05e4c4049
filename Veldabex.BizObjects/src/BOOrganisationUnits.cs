using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Linq;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The organisation units of a mandator.
    /// </summary>
    public class BOOrganisationUnits
    {
        /// <summary>
        /// The unit's row (with its own and its parent's group mailbox), or null where the mandator
        /// has no such unit.
        /// </summary>
        public static DataRow GetOrganisationUnit(Guid mandatorId, Guid organisationUnitId)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetOrganisationUnit", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandatorId),
                    new SqlParameter("@organisationUnit_id", organisationUnitId)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetOrganisationUnit", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The organisation units (id, parent_id, mandator_id, title) that may book events of the
        /// training title, from the mandator's (and the mandators it is shared with) root units down.
        /// </summary>
        public static DataTable GetOrganisationUnitsTreeForTraining(Guid mandatorId, Guid trainingTitleId)
        {
            return DbUtil.SelectTable("sp_GetOrganisationUnitsTreeForTraining", new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@trainingTitle_id", trainingTitleId));
        }

        /// <summary>
        /// The sender address of a unit's mails.
        /// </summary>
        public class OUSignatureAndSenderMail
        {
            public MailAddress OUMailAddress { get; set; }
        }

        /// <summary>
        /// The sender of the mails of an organisation unit: the unit's sender address (its own or
        /// the nearest parent unit's), else the given default, else the mandator's sender.
        /// </summary>
        public static OUSignatureAndSenderMail GetOUSignatureAndSenderMailAddress(Guid mandatorId, Guid? organisationUnitId, string defaultAddress, string defaultFriendlyName)
        {
            string address = null;
            string friendlyName = null;
            if (organisationUnitId.HasValue)
            {
                using (DbAccess db = new DbAccess())
                {
                    DataSet ds = db.GetDataSetRows("sp_GetOUSenderMailAddress", new List<SqlParameter>
                    {
                        new SqlParameter("@mandator_id", mandatorId),
                        new SqlParameter("@organisationUnit_id", organisationUnitId.Value)
                    });
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        address = ds.Tables[0].Rows[0]["senderMailAddress"] as string;
                        friendlyName = ds.Tables[0].Rows[0]["senderFriendlyName"] as string;
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(address))
            {
                address = defaultAddress;
                friendlyName = defaultFriendlyName;
            }
            return new OUSignatureAndSenderMail
            {
                OUMailAddress = string.IsNullOrWhiteSpace(address)
                    ? Mail.Mailer.GetSenderAddress(BOMandator.GetMandator(mandatorId))
                    : new MailAddress(address, friendlyName ?? string.Empty)
            };
        }

        /// <summary>
        /// A postal address (of a hotel's parking, for instance), loaded by its id.
        /// </summary>
        public class Address
        {
            public Guid Id { get; set; }
            public string Title { get; private set; }
            public string StreetName { get; private set; }
            public string StreetNumber { get; private set; }
            public string ZipCode { get; private set; }
            public string Town { get; private set; }
            public string Country { get; private set; }

            public bool IsEmpty => new[] { Title, StreetName, StreetNumber, ZipCode, Town, Country }.All(string.IsNullOrEmpty);

            public void LoadDataFromDatabase()
            {
                using (DbAccess db = new DbAccess())
                {
                    DataSet ds = db.GetDataSetRows("sp_GetAddress", new List<SqlParameter> { new SqlParameter("@id", Id) });
                    if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                        return;
                    DataRow row = ds.Tables[0].Rows[0];
                    Title = row["title"] as string;
                    StreetName = row["streetname"] as string;
                    StreetNumber = row["streetnumber"] as string;
                    ZipCode = row["zipcode"] as string;
                    Town = row["town"] as string;
                    Country = row["country"] as string;
                }
            }
        }
    }
}
