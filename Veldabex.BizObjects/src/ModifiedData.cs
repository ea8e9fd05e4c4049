using System;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Who created and last modified a record, and when, as the admin views show it.
    /// </summary>
    [Serializable]
    public class ModifiedData
    {
        public ModifiedData()
        {
        }

        /// <summary>
        /// No creation or modification known.
        /// </summary>
        public static ModifiedData EmptyData
        {
            get { return new ModifiedData(); }
        }

        /// <summary>
        /// Reads the created and modified columns of the row; a result set that carries the
        /// lastModified columns instead of the modified ones is read from those.
        /// </summary>
        public ModifiedData(DataRow row)
        {
            Created = row.GetColumnValue<DateTime?>(BOObjects.Columns.CreatedDate);
            CreatedBy = row.GetColumnValue<string>(BOObjects.Columns.CreatedBy);
            Modified = row.GetColumnValue<DateTime?>(BOObjects.Columns.ModifiedDate)
                ?? row.GetColumnValue<DateTime?>(BOObjects.Columns.LastModifiedDate);
            ModifiedBy = row.GetColumnValue<string>(BOObjects.Columns.ModifiedBy)
                ?? row.GetColumnValue<string>(BOObjects.Columns.LastModifiedBy);
        }

        public DateTime? Created { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? Modified { get; set; }

        public string ModifiedBy { get; set; }
    }
}
