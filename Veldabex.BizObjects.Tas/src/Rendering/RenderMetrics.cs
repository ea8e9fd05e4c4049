/*
 * Measures how much room a string takes when drawn in RenderFont. It uses a Graphics made lazily
 * from an off-screen bitmap, and that Graphics's page unit follows MeasureUnit. Every public
 * Measure method passes multiline true to a protected worker. The worker splits the text into
 * lines, on paragraph and break tags for HTML and on line breaks otherwise, and measures each line
 * with the same Graphics. Width is the widest line, capped at the row width; height estimates
 * wrapped lines and adds one spare line. Changing the context size drops the bitmap, and the next
 * read of RenderContextBitmap builds a new one and clears the cached Graphics.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;

namespace Veldabex.BizObjects.Tas.Rendering
{
    /// <summary>
    /// holds information about measure dimensions. Can be used to calculate the height of text with HTML elements.
    /// </summary>
    public class RenderMetrics
    {
        /// <summary>
        /// Created on the first read of RenderContextBitmap, at the current width and height.
        /// </summary>
        private Bitmap _renderContextBitmap = null;
        private Graphics _renderContextGraphics = null;
        private int _renderContextWidth = 800;
        private int _renderContextHeight = 600;
        private System.Drawing.GraphicsUnit _measureUnit = GraphicsUnit.Pixel;
        /// <summary>
        /// Font(string, float) takes the size in points, so this is 7 pt; MeasureString still
        /// returns sizes in the Graphics page unit, not in points.
        /// </summary>
        public Font RenderFont = new Font("Arial", 7);
        /// <summary>
        /// Multiline height adds this to the tallest measured line height; single-line height adds
        /// it once, and only when the text is at least as wide as the row.
        /// </summary>
        public int SpaceBetweenLines = 1;

        public RenderMetrics()
        {
        }

        /// <summary>
        /// Passing true switches to a 5 pt font and millimeters, so every measurement comes back in
        /// millimeters. Because the MeasureUnit setter reads RenderContextGraphics, this
        /// constructor already creates the bitmap and the Graphics.
        /// </summary>
        public RenderMetrics(bool printer)
        {
            if (printer)
            {
                RenderFont = new Font("Arial", 5);
                MeasureUnit = GraphicsUnit.Millimeter;
            }
        }

        public int RenderContextWidth
        {
            get
            {
                return _renderContextWidth;
            }
            set
            {
                _renderContextWidth = value;
                // Dropping the bitmap makes the next read of RenderContextBitmap build one at the
                // new size.
                _renderContextBitmap = null;
            }
        }
        public int RenderContextHeight
        {
            get
            {
                return _renderContextHeight;
            }
            set
            {
                _renderContextHeight = value;
                _renderContextBitmap = null;
            }
        }

        public Bitmap RenderContextBitmap
        {
            get
            {
                if (_renderContextBitmap == null)
                {
                    _renderContextBitmap = new Bitmap(RenderContextWidth, RenderContextHeight);
                    // A new bitmap needs a new Graphics; it takes the unit from _measureUnit again.
                    _renderContextGraphics = null;
                }
                return _renderContextBitmap;
            }
        }
        public GraphicsUnit MeasureUnit
        {
            get
            {
                return _measureUnit;
            }
            set
            {
                _measureUnit = value;
                // Reading RenderContextGraphics here creates the bitmap and Graphics if they do
                // not exist yet, so the unit is applied at once as well as stored for any later
                // Graphics.
                RenderContextGraphics.PageUnit = value;
            }
        }
        protected Graphics RenderContextGraphics
        {
            get
            {
                if (_renderContextGraphics == null)
                {
                    _renderContextGraphics = Graphics.FromImage(RenderContextBitmap);
                    _renderContextGraphics.PageUnit = _measureUnit;
                }
                return _renderContextGraphics;
            }
        }

        public float MeasureTextWidth(string text, float rowWidth)
        {
            return MeasureTextWidth(text, rowWidth, true, false);
        }

        public float MeasureHtmlTextWidth(string text, float rowWidth)
        {
            return MeasureTextWidth(text, rowWidth, true, true);
        }

        public float MeasureTextHeight(string text, float rowWidth)
        {
            return MeasureTextHeight(text, rowWidth, true, false);
        }

        public float MeasureHtmlTextHeight(string text, float rowWidth)
        {
            return MeasureTextHeight(text, rowWidth, true, true);
        }

        /// <summary>
        /// With multiline, each line is measured through a single-line call and the widest one
        /// wins; text with no non-empty lines gives 0. The result never exceeds rowWidth: a
        /// 300-wide line in a 200 row returns 200. A null text throws when it is split.
        /// </summary>
        protected float MeasureTextWidth(string text, float rowWidth, bool multiline, bool html)
        {
            float maxWidth = 0;

            if (multiline)
            {
                string[] lines;

                if (html)
                {
                    // HTML width splits only on lower-case </p> and </br>. The split removes only
                    // those separators, so any other markup left in a line is measured as part of
                    // its width.
                    lines = text.Split(new string[] { "</p>", "</br>" }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    lines = text.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                }

                foreach (string s in lines)
                {
                    float w = MeasureTextWidth(s, rowWidth, false, html);
                    if (w > maxWidth)
                    {
                        maxWidth = w;
                    }
                }
            }
            else
            {
                maxWidth = RenderContextGraphics.MeasureString(text, RenderFont).Width;
            }

            if (maxWidth > rowWidth)
            {
                return rowWidth;
            }
            else
            {
                return maxWidth;
            }
        }

        protected float MeasureTextHeight(string text, float rowWidth, bool multiline, bool html)
        {
            float lineHeight = 0;
            float result = 0;

            if (multiline)
            {
                int additionalLines = 0;
                string[] lines;

                if (html)
                {
                    lines = text.Split(new string[] { "</p>", "</br>", "<br/>", "</P>", "</BR>", "<BR/>" }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    // This branch runs only with html false, so StringSplitOptions.None applies:
                    // empty lines between breaks are kept, and each one adds a line of height.
                    lines = text.Split(new string[] { "\r\n", "\n", "\r" }, html ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
                }

                foreach (string s in lines)
                {
                    float w = RenderContextGraphics.MeasureString(s, RenderFont).Width;

                    // Dividing by 80% of the row width gives more extra lines than the full width
                    // would; a line exactly one row wide already adds (int)(1 / 0.8) = 1.
                    if (w / rowWidth >= 1)
                    {
                        additionalLines += (int)(w / (0.8 * rowWidth));
                    }

                    float h = RenderContextGraphics.MeasureString(s, RenderFont).Height + SpaceBetweenLines;
                    if (h > lineHeight)
                    {
                        lineHeight = h; 
                    }
                }
                result = ((lines.Length + additionalLines) * lineHeight) + lineHeight; //plus 1 lineHeight for spacing
            }
            else
            {
                // A single line narrower than the row returns its own height. Otherwise the row
                // count textWidth / rowWidth is rounded by adding 0.5 before truncation. Example:
                // width 250, row 100, height 10: (int)((2.5 + 0.5) * 10) + 1 = 31.
                float textWidth = RenderContextGraphics.MeasureString(text, RenderFont).Width;
                lineHeight = RenderContextGraphics.MeasureString(text, RenderFont).Height;

                if (textWidth / rowWidth < 1)
                {
                    result = lineHeight;
                }
                else
                {
                    result = (int)(((textWidth / rowWidth) + 0.5) * lineHeight) + SpaceBetweenLines;
                }
            }

            return result;
        }
    }
}
