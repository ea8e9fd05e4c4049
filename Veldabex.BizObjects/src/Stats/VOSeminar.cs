/*
 * Seminar value object that reads its title, learner title and description from a DataRow on each
 * property access; the row is either passed in or loaded by id through BOModules.
 */
namespace Veldabex.BizObjects.Stats 
{
    using System;
    using System.Data;

    #region Value objects

    public class VOSeminar
    {
        private System.Guid id = System.Guid.Empty;
        public System.Guid ID { get { return id; } }

        private DataRow data;

        /// <summary>
        /// With this constructor ID stays Guid.Empty, so ToString yields the empty Guid string.
        /// </summary>
        public VOSeminar(System.Data.DataRow data)
        {
            this.data = data;
        }

        /// <summary>
        /// new Guid throws on a string that is not a valid Guid, before the module lookup runs.
        /// </summary>
        public VOSeminar(string id)
        {
            this.id = new System.Guid(id);
            this.data = BOModules.Instance.GetModule(id);
        }


        public string Title { get { return this.data["title"].ToString(); } }

        public string TitleForLearners { get { return this.data["titleForLearners"].ToString(); } }

        public string SeminarDescription { get { return this.data["SeminarDescription"].ToString(); } }

        public override string ToString()
        {
            return id.ToString();
        }

    }

    #endregion
}
