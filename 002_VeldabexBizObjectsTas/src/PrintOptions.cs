using System;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// The settings of a print rendering: the page's size in millimetres and the style of the
    /// tables printed.
    /// </summary>
    [Serializable]
    public class PrintOptions
    {
        /// <summary>
        /// The width of a page's printable row in millimetres (A4 less its margins).
        /// </summary>
        public const int PrintPageRowWidth = 170;

        /// <summary>
        /// The height in millimetres that a page's content may fill.
        /// </summary>
        public float PageContentHeight = 247;

        /// <summary>
        /// The CSS class that a printed data table gets.
        /// </summary>
        public string PrintStyleCss = "PrintTable";
    }
}
