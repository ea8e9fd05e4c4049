using System;
using System.IO;
using System.Net.Mime;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ClosedXML.Excel;
using Veldabex.BizObjects;

namespace Veldabex.Export
{
    /// <summary>
    /// Writes export files: an .xlsx sheet is filled value by value or from Web Forms tables and
    /// stored as a file of the user's mandator.
    /// </summary>
    public class Exporter
    {
        private readonly AppUser _user;
        private XLWorkbook _workbook;
        private IXLWorksheet _sheet;
        private string _fileName;
        private int _nextRow;

        public Exporter(AppUser user)
        {
            _user = user;
        }

        public static ContentType GetZipContentType
        {
            get { return new ContentType("application/zip"); }
        }

        /// <summary>
        /// The content type of a file by its extension.
        /// </summary>
        public static ContentType DetermineContentType(string fileName)
        {
            switch ((Path.GetExtension(fileName) ?? "").ToLowerInvariant())
            {
                case ".zip": return GetZipContentType;
                case ".xml": return new ContentType("text/xml");
                case ".xlsx": return new ContentType("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                case ".csv": return new ContentType("text/csv");
                case ".pdf": return new ContentType("application/pdf");
                default: return new ContentType("application/octet-stream");
            }
        }

        public void InitExportToXLS(string fileName)
        {
            _fileName = fileName;
            _workbook = new XLWorkbook();
            _sheet = _workbook.Worksheets.Add("Sheet1");
            _nextRow = 1;
        }

        /// <summary>
        /// Writes a value into the cell of the 1-based row and column.
        /// </summary>
        public void ExportValueToXls(int row, int column, object value)
        {
            _sheet.Cell(row, column).Value = value;
            _nextRow = Math.Max(_nextRow, row + 1);
        }

        /// <summary>
        /// Writes a table control below what the sheet holds: one sheet row a table row, one column
        /// a cell; a table inside a cell goes on in the rows below. Hidden parts are left out.
        /// </summary>
        public void ExportHTMLcontrolToXLS(Control control)
        {
            if (!control.Visible)
                return;
            if (control is HtmlTable htmlTable)
            {
                foreach (HtmlTableRow row in htmlTable.Rows)
                {
                    if (!row.Visible)
                        continue;
                    int column = 1;
                    int rowIndex = _nextRow++;
                    foreach (HtmlTableCell cell in row.Cells)
                    {
                        if (cell.Visible)
                            ExportCell(cell, rowIndex, column++);
                    }
                }
            }
            else if (control is Table table)
            {
                foreach (TableRow row in table.Rows)
                {
                    if (!row.Visible)
                        continue;
                    int column = 1;
                    int rowIndex = _nextRow++;
                    foreach (TableCell cell in row.Cells)
                    {
                        if (cell.Visible)
                            ExportCell(cell, rowIndex, column++);
                    }
                }
            }
            else
            {
                string text = TextOf(control);
                if (text.Length > 0)
                    _sheet.Cell(_nextRow++, 1).Value = text;
            }
        }

        /// <summary>
        /// Saves the sheet as a file of the user's mandator and returns the file's id.
        /// </summary>
        public Guid FinishExportToXLSAndGetFileId()
        {
            byte[] data;
            using (var ms = new MemoryStream())
            {
                _workbook.SaveAs(ms);
                data = ms.ToArray();
            }
            _workbook.Dispose();
            _workbook = null;
            return BOFiles.UploadNewFile(_user.MandantId, _fileName, _fileName, "Export", DetermineContentType(_fileName).ToString(), BOFiles.FileClasses.Temporary, data, null, _user.UserId);
        }

        private void ExportCell(Control cell, int row, int column)
        {
            foreach (Control child in cell.Controls)
            {
                if (child is HtmlTable || child is Table)
                {
                    ExportHTMLcontrolToXLS(child);
                    return;
                }
            }
            _sheet.Cell(row, column).Value = TextOf(cell);
        }

        private static string TextOf(Control control)
        {
            if (!control.Visible)
                return "";
            if (control is ITextControl textControl)
                return textControl.Text ?? "";
            if (control is HtmlContainerControl container && container.Controls.Count == 0)
                return container.InnerText ?? "";
            var sb = new StringBuilder();
            foreach (Control child in control.Controls)
                sb.Append(TextOf(child));
            return sb.ToString();
        }
    }
}
