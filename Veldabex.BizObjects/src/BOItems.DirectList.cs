using System.Collections.Generic;
using System.Data;
using Dapper;
using Veldabex.BizObjects.DataAccess;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// One page of the items assigned directly to the user of the specification (id,
        /// itemType_id, titleForLearner, info, image_file_id, startDate, endDate).
        /// </summary>
        public IEnumerable<dynamic> List(EntitySpec findSpec)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return connection.Query("sp_TileDirectAssignedItems",
                    new { userId = findSpec.UserId, mandatorId = findSpec.MandatorId, pageIndex = findSpec.PageIndex, recordsPerPage = findSpec.RecordsPerPage },
                    commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
