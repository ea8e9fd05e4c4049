/*
 * Renders one DataTable as a layout table with an optional title row, a header row of captions and
 * one row per data row. Used standalone, it adds its own page. When created with a
 * PrintDataTableListRendering parent, it writes into the parent's current column and then
 * subtracts the estimated height of its data rows from the parent's AvailableHeight.
 * RenderObjectToWriter is the standalone entry point and serializes the result itself. The list
 * renderer instead calls RenderDataTable directly and serializes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Rendering;
using System.Xml.Serialization;

namespace Veldabex.BizObjects.Tas
{
    internal class PrintDataTableRendering : PrintRendering
    {
        private PrintDataTableListRendering _parent;
        /// <summary>
        /// Text measurer used to estimate row heights at _renderWidth.
        /// </summary>
        protected RenderMetrics _renderMetrics = new RenderMetrics(true);

        public PrintDataTableRendering(DataLayer datalayer)
            : base(datalayer) { }

        public PrintDataTableRendering(PrintDataTableListRendering parent)
            : base(parent)
        {
            _parent = parent;
        }

        public override void RenderObjectToWriter(DataTable dt, string title, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            LanguageId = languageId;
            Options = options;

            // An empty table falls back to the base rendering, with the title used as the id.
            if (dt.Rows.Count != 0)
                RenderDataTable(dt, title, options);
            else
                base.RenderObjectToWriter(title, languageId, options, w, feedback);

            RenderToXML(Root);
            RenderToWriter(w);
        }

        public void RenderDataTable(DataTable dt, string title, PrintOptions options)
        {
            PageColumn column = null;
            ParagraphTable table = null;

            if (_parent == null)
            {
                column = AddPage().AddColumn(1);
            }
            else
            {
                DocumentPage currentPage = _parent.CurrentTablePage;
                column = _parent.CurrentTableColumn;
            }

            table = column.AddParagraph("", null).AddTable(null, "0", "0px", "0px");
            table.CssClass = options.PrintStyleCss;

            TableRow row = null;

            if (!string.IsNullOrEmpty(title))
            {
                row = table.AddRow("left");
                RowColumn caption = row.AddColumn("left", "");
                caption.Attributes["valign"] = "top";
                int n = dt.Columns.Count;
                caption.ColSpan = n.ToString();
                caption.CssClass = "CategoryTextBold";
                Paragraph textTitle = caption.AddParagraph("", title);
            }

            //get List of Columns with valid captions				
            List<string> columnCaptions = new List<string>();

            // A column's header is its Caption, or else a non-empty ExtendedProperties entry keyed
            // by its column name. Columns with neither get no header cell, so the header row can
            // have fewer cells than the data rows.
            foreach (DataColumn clmn in dt.Columns)
            {
                if (clmn.Caption != string.Empty)
                    columnCaptions.Add(clmn.Caption);
                else if (dt.ExtendedProperties.Contains(clmn.ColumnName) && dt.ExtendedProperties[clmn.ColumnName].ToString() != string.Empty)
                    columnCaptions.Add(dt.ExtendedProperties[clmn.ColumnName].ToString());
            }

            if (columnCaptions.Count > 0)
            {
                row = table.AddRow("middle");
                foreach (string caption in columnCaptions)
                {
                    RowColumn captionText = row.AddColumn("left", "");
                    captionText.Attributes["valign"] = "top";
                    captionText.CssClass = "CategoryTextBold";
                    Paragraph textCaption = captionText.AddParagraph("", caption);
                }
            }

            float rowHeight = 0;

            foreach (DataRow r in dt.Rows)
            {
                string rowString = string.Empty;
                row = table.AddRow("middle");
                foreach (DataColumn clmn in dt.Columns)
                {
                    RowColumn cell = row.AddColumn("left", "");
                    cell.Attributes["valign"] = "top";
                    cell.CssClass = "CategoryText";
                    // Empty values are written as &nbsp;, and that text is also what gets added to
                    // the row's measured string.
                    string cellValue = r[clmn].ToString() != string.Empty ? r[clmn].ToString() : "&nbsp;";
                    Paragraph textTitle = cell.AddParagraph("", cellValue);
                    rowString += cellValue;
                }

                // Height is estimated by measuring all cell texts joined without separators, so
                // "ab" and "cd" are measured as "abcd", plus one cell padding per row. Title and
                // header rows are not counted.
                rowHeight += MeasureText(rowString) + _renderCellPadding;
            }

            // Only the data rows reduce the parent's budget; standalone rendering tracks no
            // height.
            if (_parent != null)
                _parent.AvailableHeight -= rowHeight;
        }

        private float MeasureText(string str)
        {
            return _renderMetrics.MeasureHtmlTextHeight(str, _renderWidth);
        }
    }
}
