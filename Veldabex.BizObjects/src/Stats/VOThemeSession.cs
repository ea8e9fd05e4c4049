/*
 * Serializable value object pairing a theme session Guid with the Guid of its theme.
 */
namespace Veldabex.BizObjects.Stats
{
    using System;
    #region Value objects
    [Serializable]
    public class VOThemeSession
    {
        private System.Guid id = System.Guid.Empty;
        public System.Guid ID { get { return id; } }

        private System.Guid themeID = System.Guid.Empty;
        // ReSharper disable once UnusedMember.Global
        public System.Guid ThemeID { get { return themeID; } }

        public VOThemeSession(System.Guid id, System.Guid themeID)
        {
            this.id = id;
            this.themeID = themeID;
        }

        /// <summary>
        /// Formats as the session id followed by the theme id in brackets, e.g. "&lt;session&gt;
        /// [theme: &lt;theme&gt;]".
        /// </summary>
        public override string ToString()
        {
            return id + " [theme: " + themeID + "]";
        }

    }
    #endregion
}
