/*
 * Prints a list of prepared page contents: each string becomes its own page with a single column
 * and one paragraph, and the result is turned into XML and then written as HTML.
 */
using System.Collections.Generic;
using System.IO;

using Veldabex.BizObjects.Tas;
using Veldabex.Core;
using WELRODOR.Utils;
using System.Xml.Serialization;

namespace Veldabex.BizObjects.Tas
{
    public class PrintListOfPagesRendering : PrintRendering
    {
        #region Constructor

        public PrintListOfPagesRendering(Tas.DataLayers.DataLayer dataLayer) : base(dataLayer)
        {
        }

        #endregion

        /// <summary>
        /// The steps run in a fixed order: language and options are stored first, the pages are
        /// built, Root is converted to XML, and only then is output written to w. The feedback
        /// delegate is not used.
        /// </summary>
        public override void RenderObjectToWriter(List<string> pages, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            LanguageId = languageId;
            Options = options;

            // Rendering
            RenderListOfPages(pages, options);

            // Transform to XML
            RenderToXML(Root);

            // Render to HTML
            RenderToWriter(w);
        }

        private void RenderListOfPages(List<string> pages, PrintOptions options)
        {
            foreach (string p in pages)
            {
               // Each entry is placed as-is in a "P" paragraph.
               AddPage().AddColumn(1).AddParagraph("P", p);
            }
        }
    }
}
