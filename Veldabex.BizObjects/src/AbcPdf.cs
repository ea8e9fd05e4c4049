/*
 * Turns HTML into paginated A4 PDF pages with ABCpdf and uploads the result as a file. The
 * constructor creates and configures the Doc and sets Available. An exception, or licence text
 * containing "expired" or "no license" in any case, leaves the Doc null and Available false.
 * Callers render with WriteHTML, optionally after setting Landscape, and then call GetFileId,
 * which saves, clears and uploads the document.
 */
using System;
using WebSupergoo.ABCpdf11;
using System.IO;

namespace Veldabex.BizObjects
{
    public class AbcPdf
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AbcPdf));
        private Doc _pdfDoc;
        private bool _available = false;

        public bool Available
        {
            get { return _available; }
        }

        public Doc PdfDoc
        {
            get { return _pdfDoc; }

        }

        private bool _landscape = false;
        public bool Landscape
        {
            get { return _landscape; }
            set
            {
                if (_landscape != value)
                { //My default A4 is vertical
                    _landscape = value;
                    if (_landscape)
                    {
                        // capture the mediabox extents before changing the transform
                        double width = PdfDoc.MediaBox.Width;
                        double height = PdfDoc.MediaBox.Height;
                        double left = PdfDoc.MediaBox.Left;
                        double bottom = PdfDoc.MediaBox.Bottom;

                        // perform a rotation to present the page in landscape
                        PdfDoc.Transform.Rotate(90.0, left, bottom);
                        PdfDoc.Transform.Translate(width, 0.0);

                        // set the rect to the rotated mediabox
                        width = PdfDoc.Rect.Width;
                        height = PdfDoc.Rect.Height;
                        PdfDoc.Rect.Width = height;
                        PdfDoc.Rect.Height = width;

                        // give future viewers a hint to rotate the page, its optional
                        int pages = PdfDoc.GetInfoInt(PdfDoc.Root, "Pages");

                        PdfDoc.SetInfo(pages, "/Rotate", "90");
                    }

                }
            }
        }

        public AbcPdf()
        {
            try
            {
                _pdfDoc = new Doc();
                ////Default an A4 stock document layout.
                _pdfDoc.MediaBox.String = "A4";
                _pdfDoc.Rect.String = "30 50 540 810";
                _pdfDoc.HtmlOptions.Engine = EngineType.MSHtml;
                _pdfDoc.HtmlOptions.PageCacheEnabled = false;

                _pdfDoc.HtmlOptions.ImageQuality = 101;
                _available = true;

                if (_pdfDoc.License.ToLower().Contains("expired")
                    || _pdfDoc.License.ToLower().Contains("no license"))
                {
                    this._pdfDoc = null;
                    _available = false;

                }
            }
            catch (Exception ex)
            {
                this._pdfDoc = null;
                _available = false;

                log.Info("AbcPdf not available.", ex);
            }

        }


        /// <summary>
        /// Requires Available to be true, since _pdfDoc is null otherwise. Whenever the HTML
        /// overflows the rect, a new page is added and chained on. Every page from the first one
        /// added then gets a "page/total" footer, and the total counts pages from earlier calls
        /// too.
        /// </summary>
        public void WriteHTML(string val)
        {
            _pdfDoc.Page = _pdfDoc.AddPage();
            int firstPage = _pdfDoc.PageNumber;
            int theID = _pdfDoc.AddImageHtml(val);
            while (true)
            {
                if (!_pdfDoc.Chainable(theID))
                    break;
                _pdfDoc.Page = _pdfDoc.AddPage();
                theID = _pdfDoc.AddImageToChain(theID);
            }
            _pdfDoc.Font = _pdfDoc.AddFont("Arial");
            _pdfDoc.FontSize = 9;
            string contentRect = _pdfDoc.Rect.String;
            for (int i = firstPage; i <= _pdfDoc.PageCount; i++)
            {
                _pdfDoc.PageNumber = i;
                _pdfDoc.Flatten();
                // Example: with the default rect, 30 + 510/2 gives 285, so the footer rect is "235
                // 20 335 30". Later pages read that strip back and get a centre of 285 again. The
                // saved content rect is restored after the loop.
                int hCenter = System.Convert.ToInt32((_pdfDoc.Rect.Width / 2) + _pdfDoc.Rect.Left);
                _pdfDoc.Rect.String = string.Format("{0} {1} {2} {3}", hCenter - 50, 20, hCenter + 50, 30);
                _pdfDoc.HPos = 1.0;
                _pdfDoc.AddText(i.ToString() + "/" + _pdfDoc.PageCount.ToString());
            }
            _pdfDoc.Rect.String = contentRect;
            if (this._pdfDoc.PageCount > 0)
                _pdfDoc.PageNumber = 1;
        }

        /// <summary>
        /// Returns null without uploading when the document is unavailable. The document is saved
        /// before Clear so that the stream holds its content. The bytes are then uploaded as a
        /// temporary "application/pdf" file under the user's mandant and user ids.
        /// </summary>
        public Guid? GetFileId(AppUser appUser, string fileName)
        {
            Guid? result = null;
            MemoryStream stream = new MemoryStream();
            if (this.Available)
            {
                _pdfDoc.Save(stream);
                _pdfDoc.Clear();
                result = BOFiles.UploadNewFile(appUser.MandantId, fileName, fileName, "Exported File", "application/pdf", BOFiles.FileClasses.Temporary, stream.ToArray(), null, appUser.UserId);
                stream.Close();
                stream.Dispose();
                stream = null;
            }

            return result;

        }

    }

}
