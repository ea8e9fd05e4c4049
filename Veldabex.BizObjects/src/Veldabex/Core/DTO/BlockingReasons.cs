using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// Why an item is blocked for a user: the row of sp_GetBlockedItemReasons.
    /// </summary>
    public class BlockingReasons
    {
        public ItemType ItemType { get; set; }

        /// <summary>1: the module waits for requalification, 2: for recertification, 3: both.</summary>
        public int isBlockedByModuleReadyForVoluntaryOverride { get; set; }

        public int isModuleBlockedByPrecondition { get; set; }

        public bool isBlockedByModuleTimeRestriction { get; set; }

        public bool isBlockedByItemPrecondition { get; set; }

        public bool isBlockedByItemTimeRestriction { get; set; }

        public bool? isLearningPaths { get; set; }

        public bool? isMaxExecutionsExceeded { get; set; }
    }
}
