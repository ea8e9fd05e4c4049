/*
 * Copies the trainer info and code key of one item version from BOItems.GetItemInfoBaseProperties
 * into view model properties, leaving props untouched when no row comes back. Each value is set
 * only when its column is not DBNull.
 */
using System;
using System.Data;
using Veldabex.Core.Properties;
using Veldabex.Web.UI.ViewModel;

namespace Veldabex.BizObjects.ViewModelManager
{
    public static class LoadBaseDetailItemProperties
    {
        public static void Load(Guid itemId, int? version, BaseDetailItemProperties props)
        {
            DataRow dataRow = BOItems.GetItemInfoBaseProperties(itemId, version);

            if (dataRow != null)
            {
                if (dataRow[Columns.TRAINERINFO] != DBNull.Value)
                    props.TrainerInfo.SetValue(dataRow[Columns.TRAINERINFO].ToString());

                if (dataRow[Columns.CODEKEY] != DBNull.Value)
                    props.CodeKey.SetValue(dataRow[Columns.CODEKEY].ToString());
            }
        }

        internal static class Columns
        {
            public const string TRAINERINFO = "trainerInfo";
            /// <summary>
            /// The code key is read from the tag column.
            /// </summary>
            public const string CODEKEY = "tag";
        }
    }
}
