using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The contents of training agendas (tblObjects of the type TrainingAgendaContent).
    /// </summary>
    public static class BOTrainingAgendaContent
    {
        /// <summary>
        /// The contents that agenda entries may be given: of the mandator (null: of all), whose
        /// title contains the search text (empty: all).
        /// </summary>
        public static List<TrainingAgendaContentModel> SelectForAssignment(Guid? mandator_id, string searchText)
        {
            return DbUtil.SelectTable("sp_SelectTrainingAgendaContentsForAssignment",
                    new SqlParameter("@mandator_id", (object)mandator_id ?? DBNull.Value),
                    new SqlParameter("@searchText", (object)DbUtil.WildcardSearch(searchText) ?? DBNull.Value))
                .AsEnumerable()
                .Select(row => new TrainingAgendaContentModel { Id = CommonHelper.GetGuidNullable(row["id"]), Title = row["title"] as string })
                .ToList();
        }
    }
}
