/*
 * Carries one news item of a learner desktop tile as a flat data object with no logic of its own,
 * so its properties can be set in any order.
 */
using System;

namespace Veldabex.Web.UI.ViewModel.DTO.React
{
    /// <summary>
    /// One news item of a learner desktop tile.
    /// </summary>
    public class NewsItemData
    {
        public Guid id { get; set; }
        public string titleForLearner { get; set; }
        public DateTime startdate { get; set; }
        public string info { get; set; }
        /// <summary>
        /// Nullable, so a news item may have no photo file id.
        /// </summary>
        public Guid? foto_file_id { get; set; }
        public string link { get; set; }
        public string localizedDate { get; set; }
        public string imageSource { get; set; }
    }
}
