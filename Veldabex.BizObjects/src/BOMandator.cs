using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core.Configuration;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Loads mandators from the database and keeps them for the life of the application.
    /// </summary>
    public class BOMandator
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOMandator));

        private static readonly ConcurrentDictionary<Guid, Mandator> _mandators = new ConcurrentDictionary<Guid, Mandator>();

        /// <summary>
        /// The mandator named "default", whose settings and texts the others fall back to.
        /// </summary>
        public static Mandator DefaultMandator => GetMandator(_defaultMandatorId.Value);

        private static readonly Lazy<Guid> _defaultMandatorId = new Lazy<Guid>(() => MandantId(Mandator.DefaultMandatorName), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The configured WBT web players that the mandators choose from: the XML file that the
        /// host's appSettings name as "WbtWebPlayersFile", else none.
        /// </summary>
        public static IWbtWebPlayerConfig WbtPlayerConfig { get; set; } = string.IsNullOrEmpty(ConfigurationManager.AppSettings["WbtWebPlayersFile"])
            ? (IWbtWebPlayerConfig)new Configuration.WbtWebPlayerEmptyConfigProvider()
            : new Configuration.WbtWebPlayerXmlConfigProvider(ConfigurationManager.AppSettings["WbtWebPlayersFile"]);

        /// <summary>
        /// The id of the mandator with the given name.
        /// </summary>
        public static Guid MandantId(string name)
        {
            var parms = new List<SqlParameter> { new SqlParameter("@name", name) };
            DbAccess db = new DbAccess();
            try
            {
                object id = db.ExecuteScalar("sp_GetMandatorIdByName", parms);
                if (id == null || id == DBNull.Value)
                    throw new DatabaseException("Mandator '" + name + "' not found", "sp_GetMandatorIdByName", (int)DbAccess.ReturnCode.Success);
                return (Guid)id;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        public static Mandator GetMandator(Guid mandatorId)
        {
            return _mandators.GetOrAdd(mandatorId, Load);
        }

        /// <summary>
        /// The mandators (id, name) that are active.
        /// </summary>
        public static DataTable GetActiveMandators()
        {
            return DbUtil.SelectTable("sp_GetActiveMandators");
        }

        /// <summary>
        /// The mandator's own row (id, name, educationProvider ...), or null.
        /// </summary>
        public static DataRow MandantInfo(Guid mandatorId)
        {
            DataTable table = DbUtil.SelectTable("sp_GetMandator", new SqlParameter("@mandator_id", mandatorId));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public static string MandantName(Guid mandatorId)
        {
            return GetMandator(mandatorId).Name;
        }

        private static Mandator Load(Guid mandatorId)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetMandator", new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId) });
                if (res != (int)DbAccess.ReturnCode.Success || ds.Tables[0].Rows.Count == 0)
                    throw new DatabaseException("Error reading mandator " + mandatorId, "sp_GetMandator", res);
            }
            finally
            {
                db.CloseConnection();
            }
            var row = ds.Tables[0].Rows[0];
            var mandator = new Mandator(row, ds.Tables[1], ds.Tables[2], ds.Tables[3], Mandator.IsDefaultName(row["name"].ToString()) ? null : DefaultMandator, WbtPlayerConfig);
            var menuFile = mandator.GetSetting("AdminControlsFile");
            if (!string.IsNullOrEmpty(menuFile) && File.Exists(menuFile))
            {
                mandator.LoadAdminControls(XElement.Load(menuFile));
            }
            log.InfoFormat("Mandator '{0}' loaded", mandator.Name);
            return mandator;
        }
    }
}
