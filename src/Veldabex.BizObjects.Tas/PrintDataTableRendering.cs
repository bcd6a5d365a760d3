/*
 * Turns one DataTable into a table in the page tree. It adds an optional title row spanning all
 * columns, then a header row built from column captions or extended properties. After that comes
 * one row per DataRow, with empty values shown as &nbsp;. Used on its own, it adds its own page.
 * With a PrintDataTableListRendering parent, it appends into the parent's current column and
 * lowers the parent's AvailableHeight by the height it estimated for its rows.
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
    internal class PrintDataTableRendering : PrintRendering
    {
        /// <summary>
        /// Stays null when the DataLayer constructor is used, which selects standalone mode in
        /// RenderDataTable.
        /// </summary>
        private PrintDataTableListRendering _parent;

        protected RenderMetrics _renderMetrics = new RenderMetrics(true);

        public PrintDataTableRendering(DataLayer datalayer) : base(datalayer) { }

        public PrintDataTableRendering(PrintDataTableListRendering parent)
            : base(parent)
        {
            _parent = parent;
        }




        /// <summary>
        /// Method that creates the rendering object and calls the correct render methods.
        /// </summary>
        /// <param name="dt"></param>
        public override void RenderObjectToWriter(DataTable dt,
                                                  string title,
                                                  int languageId, PrintOptions options,
                                                  TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            this.LanguageId = languageId;
            this.Options = options;

            // A table with no rows falls back to the base rendering with the title as id. A null
            // dt throws here.
            if (dt.Rows.Count > 0)
            {
                this.RenderDataTable(dt, title, options);
            }
            else
            {
                base.RenderObjectToWriter(title, languageId, options, w, feedback);
            }
            RenderToXML(this.Root);

            RenderToWriter(w);
        }

      

        public void RenderDataTable(DataTable dt, string title, PrintOptions options)
        {

            // Add a new page, column and table to render the datatable in.
            PageColumn currentColumn = null;
            ParagraphTable currentTable = null;
            if (_parent == null)
            {
                currentColumn = AddPage().AddColumn(1);

            }
            else
            {
                DocumentPage currentPage = _parent.CurrentTablePage;
                // In list mode the table is appended to the parent's current column, so it follows
                // whatever the parent has already placed there.
                currentColumn = _parent.CurrentTableColumn;
            }
            currentTable = currentColumn.AddParagraph("", null).AddTable(null, "0", "0px", "0px");

            // Set page setting to assign css style "padding: 0px" to all pages for pdf
            currentTable.CssClass = options.PrintStyleCss;

            // Render the title in a header table cell that spans over all the columns.
            TableRow currentRow = null;
            if (!String.IsNullOrEmpty(title))
            {
                currentRow = currentTable.AddRow("left");
                RowColumn rC = currentRow.AddColumn("left", "");
                rC.Attributes["valign"] = "top";
                // Spans this table's own column count, unlike the list renderer, which uses the
                // largest count across all tables.
                rC.ColSpan = dt.Columns.Count.ToString();
                rC.CssClass = "CategoryTextBold";
                rC.AddParagraph("", title);
            }

            // Render the title of the columns.
            List<string> headerList = new List<string>();
            foreach (DataColumn dc in dt.Columns)
            {

                // DataColumn.Caption returns ColumnName when no caption is set, so the
                // extended-property branch runs only when a caption was explicitly set to empty.
                // Columns that yield no text are skipped, so the header row can have fewer cells
                // than the data rows.
                if (dc.Caption != String.Empty)
                {
                    headerList.Add(dc.Caption);
                }
                else if (dt.ExtendedProperties.Contains(dc.ColumnName) && dt.ExtendedProperties[dc.ColumnName].ToString() != string.Empty)
                {
                    headerList.Add(dt.ExtendedProperties[dc.ColumnName].ToString());
                }
            }
            // If no column produced header text, no header row is added at all.
            if (headerList.Count > 0)
            {
                currentRow = currentTable.AddRow("middle");
                foreach (string str in headerList)
                {
                    RowColumn rC = currentRow.AddColumn("left", "");
                    rC.Attributes["valign"] = "top";
                    rC.CssClass = "CategoryTextBold";
                    rC.AddParagraph("", str);
                }
            }

            // Render all the rows in the datatable.
            float rowHeight = 0.0f;
            foreach (DataRow dr in dt.Rows)
            {
                string fullRowString = string.Empty;

                currentRow = currentTable.AddRow("middle");
                foreach (DataColumn dC in dt.Columns)
                {
                    RowColumn rC = currentRow.AddColumn("left", "");
                    rC.Attributes["valign"] = "top";
                    rC.CssClass = "CategoryText";

                    // Empty values, including DBNull, become &nbsp;, so each cell still gets
                    // content.
                    string cellValue = (dr[dC].ToString() != string.Empty) ? dr[dC].ToString() : "&nbsp;";
                    rC.AddParagraph("", cellValue);

                    // Cell texts are joined without separators and measured once per row. Cells
                    // "Ab" and "" are measured as "Ab&nbsp;".
                    fullRowString = fullRowString + cellValue;
                }
                rowHeight = rowHeight + MeasureText(fullRowString);
                // Cell padding is added once per row, not once per cell.
                rowHeight = rowHeight + _renderCellPadding;
            }
            if (_parent != null)
            {
                // Only the parent's budget is reduced. In standalone mode the estimate is
                // discarded.
                _parent.AvailableHeight = _parent.AvailableHeight - rowHeight;
            }
        }

        // Measure Text length for PageBreak Calculation
        private float MeasureText(string str)
        {
            // Measures at the fixed _renderWidth, so the estimate does not depend on how many
            // columns share that width.
            return _renderMetrics.MeasureHtmlTextHeight(str, _renderWidth);
        }

    }
}
