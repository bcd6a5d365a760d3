/*
 * Renders a dictionary of DataTables into one document that starts with a single one-column page.
 * Each table is handed to a PrintDataTableRendering child that has this object as its parent. The
 * child places its table into the page and column exposed by CurrentTablePage and
 * CurrentTableColumn, and subtracts its estimated height from AvailableHeight. With tableOnNewPage
 * set, the title and subtitle are repeated before every table and a new page follows each table
 * except the last. Otherwise they appear once at the top. Page numbering runs on across tables
 * through FirstPageNr. An empty dictionary falls back to the base rendering.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Rendering;

#endregion

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// This class renders a datatable in PDF.
    /// </summary>
    public class PrintDataTableListRendering : PrintRendering
    {
        /// <summary>
        /// Replaced by a new child for each table, so after the loop it holds the renderer of the
        /// last table.
        /// </summary>
        private PrintDataTableRendering _printDataTable;

        /// <summary>
        /// Local variables to store the current page, column and table during the renderproces.
        /// </summary>
        private DocumentPage _currentPage = null;
        /// <summary>
        /// These three fields are read by the child renderer through the public properties and must
        /// be updated together whenever a new page is started.
        /// </summary>
        private ParagraphTable _currentTable = null;
        private PageColumn _currentColumn = null;

        /// <summary>
        /// Copied from the argument in RenderObjectToWriter, because RenderListOfDataTables reads
        /// this field and not a parameter.
        /// </summary>
        private bool _tableOnNewPage = false;


        /// <summary>
        /// Reset to Options.PageContentHeight at the start of each list rendering and then lowered
        /// by each child renderer through the public setter.
        /// </summary>
        private float _availableHeight = 0.0f;


        public PrintDataTableListRendering(DataLayer dataLayer) : base(dataLayer) { }


        public PrintRendering.DocumentPage CurrentTablePage
        {
            get { return _currentPage; }
        }

        public PrintRendering.PageColumn CurrentTableColumn
        {
            get { return _currentColumn; }
        }
        public PrintRendering.ParagraphTable CurrentTable
        {
            get { return _currentTable; }
        }


        public bool TableOnNewPage
        {
            get { return _tableOnNewPage; }
        }


        /// <summary>
        /// The setter is public so that PrintDataTableRendering can subtract the height of the rows
        /// it rendered.
        /// </summary>
        public float AvailableHeight
        { 
            get { return _availableHeight; }
            set { _availableHeight = value; }
        }


        /// <summary>
        /// Renders the list of datatables to the writer.
        /// </summary>
        /// <param name="dtList"></param>
        /// <param name="title"></param>
        /// <param name="subTitle"></param>
        /// <param name="languageId"></param>
        /// <param name="options"></param>
        /// <param name="w"></param>
        /// <param name="feedback"></param>
        public override void RenderObjectToWriter(Dictionary<string, DataTable> dtList,
                                                  String title, string subTitle, string htmlFooter, bool tableOnNewPage, int languageId,
                                                  PrintOptions options,
                                                  TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Set the variables.
            this.LanguageId = languageId;
            _tableOnNewPage = tableOnNewPage;
            // Must be set before RenderListOfDataTables, which reads Options.PageContentHeight
            // from this property rather than from its options argument.
            this.Options = options;

            // A null dtList throws here. An empty one makes the base overload render with the
            // title passed as its id.
            if (dtList.Count > 0)
            {
                this.RenderListOfDataTables(dtList, title, subTitle, htmlFooter, options);
            }
            else
            {
                base.RenderObjectToWriter(title, languageId, options, w, feedback);
            }
            RenderToXML(this.Root);

            RenderToWriter(w);
        }

        /// <summary>
        /// Method that creates the rendering object and calls the correct render methods.
        /// </summary>
        public override void RenderObjectToWriter(Dictionary<string, DataTable> dtList,
                                                          String title, string subTitle, bool tableOnNewPage, int languageId,
                                           PrintOptions options,
                                           TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Supplies String.Empty as htmlFooter, so the IsNullOrEmpty check at the end of
            // RenderListOfDataTables leaves every page footer unset.
            RenderObjectToWriter(dtList, title,subTitle, String.Empty, tableOnNewPage, languageId,
                                               options, w, feedback);

        }






        public void RenderListOfDataTables(Dictionary<string, DataTable> dtList,
                                          string title,
                                          string subTitle,
                                          string htmlFooter,
                                          PrintOptions options)
        {
            int firstPageNr = 0;

            // Starts the height budget afresh for this list. Child renderers subtract from it.
            _availableHeight = Options.PageContentHeight;

            DocumentPage currentPage = AddPage();
            PageColumn currentColumn = currentPage.AddColumn(1);

            _currentPage = currentPage;
            _currentColumn = currentColumn;

            // The first page's layout table is created with "0", "0px", "0px". Later pages use
            // "1", "1px", "3px".
            ParagraphTable currentTable = currentColumn.AddParagraph("", null).AddTable(null, "0", "0px", "0px");
            _currentTable = currentTable;

            // Get the max number of columns of the datatables in the list.
            // DataTables can have a different number of columns, so you need to get the max number of columns
            // before rendering the datatable list.
            int maxColumnCount = 0;
            // For example, tables with 3 and 5 columns give 5, which is used as ColSpan so that
            // title rows span the widest table. If the dictionary is empty, this stays 0.
            foreach (DataTable dt in dtList.Values)
            {
                if (dt.Columns.Count > maxColumnCount)
                {
                    maxColumnCount = dt.Columns.Count;
                }
            }



            if (!_tableOnNewPage)
            {
                // Render the title and subtitle of the datatable.
                TableRow tableRow = currentTable.AddRow("left");
                RowColumn rc = tableRow.AddColumn("left", "");
                rc.Attributes["valign"] = "top";
                rc.ColSpan = maxColumnCount.ToString();
                rc.CssClass = "CategoryTitle";
                rc.AddParagraph("", title);
                // The verbatim string means the split is on the two characters backslash and n,
                // not on a newline. "A\nB" gives two subtitle rows, and "A\n" gives "A" plus an
                // empty row.
                if (!string.IsNullOrEmpty(subTitle) && subTitle.Contains(@"\n"))
                {
                    var subtitles = subTitle.Split(new string[] { @"\n" }, StringSplitOptions.None);
                    // split the string by '\n'

                    foreach (var subtitle in subtitles)

                    {
                        tableRow = currentTable.AddRow("left");
                        rc = tableRow.AddColumn("left", "");
                        rc.Attributes["valign"] = "top";
                        rc.ColSpan = maxColumnCount.ToString();
                        rc.CssClass = "CategorySubTitle";
                        rc.AddParagraph("", subtitle);
                    }
                }
                else
                {
                    // Also reached for a null or empty subtitle, which still produces one subtitle
                    // row.
                    tableRow = currentTable.AddRow("left");
                    rc = tableRow.AddColumn("left", "");
                    rc.Attributes["valign"] = "top";
                    rc.ColSpan = maxColumnCount.ToString();
                    rc.CssClass = "CategorySubTitle";
                    rc.AddParagraph("", subTitle);
                }
            }


            // Render all the datatables in the list.
            int indexDataTable = 0;
            // Entries with a null value are skipped and are not counted in indexDataTable.
            foreach (string key in dtList.Keys)
            {
                DataTable dt = null;
                dtList.TryGetValue(key, out dt);
                if (dt != null)
                {
                    indexDataTable++;
                    // In this mode the subtitle is added as a single row and is not split on the
                    // backslash-n sequence.
                    if (_tableOnNewPage)
                    {
                        // Render the title and subtitle of the datatable.
                        TableRow tableRow = currentTable.AddRow("left");
                        RowColumn rc = tableRow.AddColumn("left", "");
                        rc.Attributes["valign"] = "top";
                        rc.ColSpan = maxColumnCount.ToString();
                        rc.CssClass = "CategoryTitle";
                        rc.AddParagraph("", title);

                        tableRow = currentTable.AddRow("left");
                        rc = tableRow.AddColumn("left", "");
                        rc.Attributes["valign"] = "top";
                        rc.ColSpan = maxColumnCount.ToString();
                        rc.CssClass = "CategorySubTitle";
                        rc.AddParagraph("", subTitle);
                    }



                    // A new child is created for each table. FirstPageNr carries the running page
                    // count, so if the first table produced 2 pages, the second table starts at 2.
                    _printDataTable = new PrintDataTableRendering(this);
                    _printDataTable.AutoPageNumbers = true;
                    _printDataTable.AppUser = this.AppUser;
                    _printDataTable.Options = options;
                    _printDataTable.FirstPageNr = firstPageNr;



                    _printDataTable.RenderDataTable(dt, key, options);
                    // The child's tree is rendered into this object's Root, so every table ends up
                    // in one document.
                    _printDataTable.RenderToXML(this.Root);                    
                    // Adds the number of pages the child produced, which keeps page numbers
                    // continuous.
                    firstPageNr = firstPageNr + _printDataTable.Pages.Count;

                    // Comparing against dtList.Count keeps the final entry from getting a trailing
                    // empty page.
                    if (_tableOnNewPage && indexDataTable != dtList.Count)
                    {
                        currentPage = AddPage();
                        currentColumn = currentPage.AddColumn(1);
                        currentTable = currentColumn.AddParagraph("", null).AddTable(null, "1", "1px", "3px");
                        // Updating the shared fields makes the next child render into the new page
                        // and column.
                        _currentPage = currentPage;
                        _currentColumn = currentColumn;
                        _currentTable = currentTable;
                    }
                }
            }



            // currentPage is the last page created, so the footer lands only on the final page.
            if (!String.IsNullOrEmpty(htmlFooter))
                currentPage.HtmlFooter = htmlFooter;
        }
    }
}
