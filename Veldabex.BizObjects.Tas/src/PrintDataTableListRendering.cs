/*
 * Renders a set of named DataTables as one print document and hands each table to a
 * PrintDataTableRendering created with this object as its parent. This object exposes its current
 * page, column and table and an AvailableHeight budget. Each child writes into that column and
 * subtracts the height of its rows from the budget. RenderListOfDataTables sets this state before
 * every child call, and RenderObjectToWriter then converts the page tree under Root to XML and
 * writes it out. Depending on the tableOnNewPage flag, group titles appear either once at the top
 * or again on a new page for each table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    public class PrintDataTableListRendering : PrintRendering
    {
        /// <summary>
        /// Child renderer for the table being rendered. It is replaced for every table in the list.
        /// </summary>
        private PrintDataTableRendering _printDataTable;
        private DocumentPage _currentPage;
        private ParagraphTable _currentTable;
        private PageColumn _currentColumn;
        private bool _tableOnNewPage;
        /// <summary>
        /// Remaining content height on the current page. It is reset to Options.PageContentHeight
        /// at the start of a list and reduced by each child's measured data rows.
        /// </summary>
        private float _availableHeight;

        public PrintDataTableListRendering(DataLayer dataLayer)
            : base(dataLayer) { }

        public DocumentPage CurrentTablePage
        {
            get { return _currentPage; }
        }

        public PageColumn CurrentTableColumn
        {
            get { return _currentColumn; }
        }

        public ParagraphTable CurrentTable
        {
            get { return _currentTable; }
        }


        public bool TableOnNewPage
        {
            get { return _tableOnNewPage; }
        }

        public float AvailableHeight
        {
            get { return _availableHeight; }
            set { _availableHeight = value; }
 
        }
        
        public override void RenderObjectToWriter(Dictionary<string, DataTable> dtList, string title, string subTitle, string htmlFooter, bool tableOnNewPage, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            LanguageId = languageId;
            _tableOnNewPage = tableOnNewPage;
            Options = options;

            // With no tables, this falls back to the base rendering and passes the title as the
            // object id. In both cases the tree is then serialized and written.
            if (dtList.Count != 0)
                RenderListOfDataTables(dtList, title, subTitle, htmlFooter, options);
            else
                base.RenderObjectToWriter(title, languageId, options, w, feedback);

            RenderToXML(Root);
            RenderToWriter(w);
        }
    
        /// <summary>
        /// Overload without an HTML footer. It passes an empty string, which RenderListOfDataTables
        /// treats as no footer.
        /// </summary>
        public override void RenderObjectToWriter(Dictionary<string, DataTable> dtList, string title, string subTitle, bool tableOnNewPage, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            RenderObjectToWriter(dtList, title, subTitle, string.Empty, tableOnNewPage, languageId, options, w, feedback);
        }
        

		public void RenderListOfDataTables(Dictionary<string, DataTable> dtList, string title, string subTitle, string htmlFooter, PrintOptions options)
		{
            int pageNr = 0;
            // The Options property is read here, so RenderObjectToWriter must assign it before
            // this call. The options parameter is only passed on to the children.
            _availableHeight = Options.PageContentHeight;
            DocumentPage page = AddPage();
            PageColumn column = page.AddColumn(1);
            _currentPage = page;
            _currentColumn = column;
            ParagraphTable table = column.AddParagraph("", null).AddTable(null, "0", "0px", "0px");
            _currentTable = table;
            int maxColumns = 0;

            // Title and subtitle cells span the widest table; for example, tables with 3 and 5
            // columns give a ColSpan of 5.
            foreach (DataTable dt in dtList.Values)
                if (dt.Columns.Count > maxColumns)
                    maxColumns = dt.Columns.Count;

            if (!TableOnNewPage)
            {    
                //render Title of whole group
                TableRow titleRow = table.AddRow("left");
                RowColumn titleText = titleRow.AddColumn("left", "");
                titleText.Attributes["valign"] = "top";
                titleText.ColSpan = maxColumns.ToString();
                titleText.CssClass = "CategoryTitle";
                Paragraph textTitle = titleText.AddParagraph("", title);

                //render subTitle of whole group
                if (!string.IsNullOrEmpty(subTitle) && subTitle.Contains("\\n"))
                {
                    foreach (string s in subTitle.Split(new string[]{"\\n"},StringSplitOptions.None)){
                        TableRow subTitleRow = table.AddRow("left");
                        RowColumn subTitleText = subTitleRow.AddColumn("left", "");
                        subTitleText.Attributes["valign"] = "top";
                        subTitleText.ColSpan = maxColumns.ToString();
                        subTitleText.CssClass = "CategorySubTitle";
                        Paragraph textSubTitle = subTitleText.AddParagraph("", s);
                    }
                }else{
                    TableRow subTitleRow = table.AddRow("left");
                    RowColumn subTitleText = subTitleRow.AddColumn("left", "");
                    subTitleText.Attributes["valign"] = "top";
                    subTitleText.ColSpan = maxColumns.ToString();
                    subTitleText.CssClass = "CategorySubTitle";
                    Paragraph textSubTitle = subTitleText.AddParagraph("", subTitle);}
            }

            int n = 0;

            foreach (string key in dtList.Keys)
            {
                DataTable tableData = null;
                dtList.TryGetValue(key, out tableData);

                if (tableData != null)
                {
                    n++;

                    // In new-page mode each table repeats the group title and subtitle on its own
                    // page, and here the subtitle is not split.
                    if (TableOnNewPage)
                    {
                        //render Title of whole group
                        TableRow titleRow = table.AddRow("left");
                        RowColumn titleText = titleRow.AddColumn("left", "");
                        titleText.Attributes["valign"] = "top";
                        titleText.ColSpan = maxColumns.ToString();
                        titleText.CssClass = "CategoryTitle";
                        Paragraph textTitle = titleText.AddParagraph("", title);

                        //render subTitle of whole group
                        TableRow subTitleRow = table.AddRow("left");
                        RowColumn subTitleText = subTitleRow.AddColumn("left", "");
                        subTitleText.Attributes["valign"] = "top";
                        subTitleText.ColSpan = maxColumns.ToString();
                        subTitleText.CssClass = "CategorySubTitle";
                        Paragraph textSubTitle = subTitleText.AddParagraph("", subTitle);
                    }

                    // A fresh child is made for each table. Passing this makes it write into
                    // CurrentTableColumn and charge its row heights to AvailableHeight.
                    _printDataTable = new PrintDataTableRendering(this);
                    _printDataTable.AutoPageNumbers = true;
                    _printDataTable.AppUser = this.AppUser;
                    _printDataTable.Options = options;
                    // Running page number, starting at 0. For example, if the first table spans 2
                    // pages, the second table gets FirstPageNr 2.
                    _printDataTable.FirstPageNr = pageNr;
                    _printDataTable.RenderDataTable(tableData, key, options);
                    _printDataTable.RenderToXML(Root);
                    pageNr += _printDataTable.Pages.Count;
                    // Before the next table, a new page, column and bordered layout table become
                    // current. Comparing n with the dictionary's count skips this once n reaches
                    // it.
                    if (TableOnNewPage && n != dtList.Count)
                    {
                        page = AddPage();
                        column = page.AddColumn(1);
                        table = column.AddParagraph("", null).AddTable(null, "1", "1px", "3px");
                        _currentPage = page;
                        _currentColumn = column;
                        _currentTable = table;
                    }
                }
            }

            // htmlfooter set to page

            if (!string.IsNullOrEmpty(htmlFooter))
                page.HtmlFooter = htmlFooter;
		}
    }
}
