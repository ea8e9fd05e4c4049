/*
 * Immutable value object wrapping an integer target group id.
 */
namespace Veldabex.BizObjects.Stats
{
    #region Value objects

    public class VOTargetGroup
    {
        private int id;
        public int ID { get { return id; } }

        public VOTargetGroup(int id)
        {
            this.id = id;
        }

    }

    #endregion
}
