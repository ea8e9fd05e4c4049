/*
 * Serializable immutable value object holding a platform session Guid, whose ToString returns the
 * Guid's default string form.
 */
namespace Veldabex.BizObjects.Stats
{
    using System;
    #region Value objects
    [Serializable]
    public class VOPlatformSession
    {
        private Guid id = Guid.Empty;
        public Guid ID { get { return id; } }

        public VOPlatformSession(Guid id)
        {
            this.id = id;
        }

        public override string ToString()
        {
            return id.ToString();
        }

    }

    #endregion
}
