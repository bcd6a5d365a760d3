/*
 * Estimates the row height or column width a cell's text needs when laid out in the font of its
 * cell format. Each calculator caches one font per cell format at construction; the height
 * calculator also caches each format's line height. Text is measured with a TextMeasurer that
 * Dispose releases. Lines are wrapped with RichTextLayout, their sizes summed, and rotated text
 * projected by its angle. Merged ranges spanning several lines are queued as PendingRowHeight
 * entries rather than applied directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using FlexCel.Core;
using App.Spreadsheets;

namespace XlsRecords
{
    internal partial class WrappedHeightCalculator : IDisposable
    {
        private WorkbookModel workbook;
        private int[] lineHeightInWorkbook;
        private TFlxFont[] fontInWorkbook;

        private TextMeasurer ca;

        internal WrappedHeightCalculator(WorkbookModel workbook)
        {
            this.workbook = workbook;
            ca = new TextMeasurer();
            CalcWorkbookFont();
        }

        private void CalcWorkbookFont()
        {
            // The arrays are indexed by cell format index and sized when built, which is why
            // GetWrappedHeight returns 255 for indices past their end.
            this.lineHeightInWorkbook = new int[workbook.GetCellFormats().Count];
            this.fontInWorkbook = new TFlxFont[lineHeightInWorkbook.Length];
            for (int i = 0; i < lineHeightInWorkbook.Length; i++)
            {
                XfRecord xf = workbook.GetCellFormats()[i];
                int fcIndex = xf.AdjustFontIndex(workbook.GetFonts());
                FontEntry f = workbook.GetFonts()[fcIndex];
                fontInWorkbook[i] = f.ToFlxFont();
                this.lineHeightInWorkbook[i] = ExcelMetrics.GetFontLineHeight(fontInWorkbook[i]);
            }
        }

		/// <summary>
		/// Unknown format indices give 255. Null text, or text that is neither wrapped, rotated nor
		/// vertical, gives the format's single-line height.
		/// </summary>
		internal int GetWrappedHeight(int row, int imageCol, TRichString text, int defaultTextCell, ExcelFile xls, float dpiX, float scaleFactor, PendingRowHeightList rowPropertiesList)
		{
            if (defaultTextCell < 0) return 255;
            if (defaultTextCell >= lineHeightInWorkbook.Length) return 255;

			int minHeight = lineHeightInWorkbook[defaultTextCell];
            int ret = minHeight;

            if (text == null) return ret;

			XfRecord xfText = workbook.GetCellFormats()[defaultTextCell];
            bool vertical;
			float textAngle = App.Spreadsheets.RectangleHelper.GetTextAngle(xfText.get_Rotation(), out vertical);
            if (!xfText.get_WrapText() && !vertical && textAngle == 0) return ret;

			Font f = ca.fontCache.GetFont(fontInWorkbook[defaultTextCell], 1);
			RectangleF r = new RectangleF();

            TXlsCellRange merged = xls.CellMergedBounds(row, imageCol);

			for (int i = merged.Left; i <= merged.Right; i++)
			{
				// Width is summed over every column of the merged range and divided by
				// scaleFactor.
				r.Width += xls.GetColWidth(i, true) / scaleFactor;
			}

            TextLineList lines = new TextLineList();
            LineOffsets offsets = new LineOffsets();
            float margin = 0.72f;

            SizeF textSize;
            
            // Horizontal text wraps to the cell width minus a margin on each side; rotated text
            // gets an effectively unlimited width.
            float w = textAngle == 0 ? r.Width - 2 * margin : 1000000;
            RichTextLayout.WrapTextLines(ca.measurer, ca.fontCache, 1, text, f, w, lines, out textSize, vertical, offsets, null);

            if (lines.Count <= 0) return ret;

            float textHeight = 0;
            float textWidth = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                textHeight += lines[i].TextHeight;
                if (lines[i].TextWidth > textWidth) textWidth = lines[i].TextWidth;
            }
            
            if (textAngle != 0)
            {
                float sin = (float)Math.Sin(textAngle * Math.PI / 180);
                float cos = (float)Math.Cos(textAngle * Math.PI / 180);
                // Rotated height is the stacked line height times cos plus the widest line times
                // |sin|; for example, at 90 degrees a block 50 wide and 12 high needs 50.
                textHeight = textHeight * cos + textWidth * Math.Abs(sin);
            }
            // Adds a margin above and below, multiplies by dpiX and rounds up; for example,
            // textHeight 12 and dpiX 20 give ceil(20 × 13.44) = 269.
            ret = (int)Math.Ceiling(dpiX * (textHeight + 2 * margin));

            // For a merge over several rows, the full height is queued for the whole range and
            // only the single-line height is returned for this row.
            if (merged.RowCount > 1)
            {
                if (rowPropertiesList != null)
                    rowPropertiesList.Add(new PendingRowHeight(merged, ret));
                return minHeight;
            }

            if (ret < 0) ret = 0;
            return ret;
		}

        #region IDisposable Members

        public void Dispose()
        {
            ca.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion

    }

    internal partial class WrappedWidthCalculator : IDisposable
    {
        private WorkbookModel workbook;
        private TFlxFont[] fontInWorkbook;

        private TextMeasurer ca;

        internal WrappedWidthCalculator(WorkbookModel workbook)
        {
            this.workbook = workbook;
            ca = new TextMeasurer();
            CalcWorkbookFont();
        }

        private void CalcWorkbookFont()
        {
            this.fontInWorkbook = new TFlxFont[workbook.GetCellFormats().Count];
            for (int i = 0; i < fontInWorkbook.Length; i++)
            {
                XfRecord xf = workbook.GetCellFormats()[i];
                int fcIndex = xf.AdjustFontIndex(workbook.GetFonts());
                FontEntry f = workbook.GetFonts()[fcIndex];
                fontInWorkbook[i] = f.ToFlxFont();
            }
        }

        /// <summary>
        /// Column-width counterpart of GetWrappedHeight; empty text gives 0. Only text at plus or
        /// minus 90 degrees is limited by the summed height of the merged rows, and all other text
        /// gets an effectively unlimited extent.
        /// </summary>
        internal int GetWrappedWidth(int row, int textCol, TRichString text, int defaultTextCell, ExcelFile xls, float dpiY, float scaleFactor, PendingRowHeightList rowPropertiesList)
        {
            if (text == null || text.Value == null || text.Value.Length == 0) return 0;

            XfRecord xfText = workbook.GetCellFormats()[defaultTextCell];
            bool vertical;
            float textAngle = App.Spreadsheets.RectangleHelper.GetTextAngle(xfText.get_Rotation(), out vertical);
            Font f = ca.fontCache.GetFont(fontInWorkbook[defaultTextCell], 1);
            TXlsCellRange merged = xls.CellMergedBounds(row, textCol);

            TextLineList lines = new TextLineList();
            LineOffsets offsets = new LineOffsets();
            float margin = 0.72f;

            float h = 0;
            if (textAngle == 90 || textAngle == -90)
            {                
                RectangleF r = new RectangleF();
                for (int i = merged.Top; i <= merged.Bottom; i++)
                {
                    r.Height += xls.GetRowHeight(i, true) / dpiY;
                }
                h = r.Height - 2 * margin;
            }
            else
            {
                h = 1000000;
            }
            SizeF textSize;
            RichTextLayout.WrapTextLines(ca.measurer, ca.fontCache, 1, text, f, h, lines, out textSize, vertical, offsets, null);

            if (lines.Count <= 0) return 0;

            float textHeight = 0;
            float textWidth = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                textHeight += lines[i].TextHeight;
                if (lines[i].TextWidth > textWidth) textWidth = lines[i].TextWidth;
            }
            
            if (textAngle != 0)
            {
                float sin = (float)Math.Sin(textAngle * Math.PI / 180);
                float cos = (float)Math.Cos(textAngle * Math.PI / 180);
                // Rotated width is the widest line times cos plus the stacked height times |sin|.
                textWidth = textWidth * cos + textHeight * Math.Abs(sin);
            }

            // Adds two margins on each side, multiplies by scaleFactor and rounds up; for example,
            // width 40 and scale 2 give ceil(2 × 42.88) = 86.
            int ret = (int)Math.Ceiling(scaleFactor * (textWidth + 4 * margin));

            // A merge over several columns queues its width, with Height holding that width, and
            // returns 0.
            if (merged.ColCount > 1)
            {
                if (rowPropertiesList != null)
                    rowPropertiesList.Add(new PendingRowHeight(merged, ret));
                return 0;
            }

            if (ret < 0) ret = 0;
            return ret;

        }


        #region IDisposable Members

        public void Dispose()
        {
            ca.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Pairs a merged range with the size calculated for it, for the caller to process after the
    /// calculation.
    /// </summary>
    internal class PendingRowHeight
    {
        internal TXlsCellRange Range;
        internal int Height;

        internal PendingRowHeight(TXlsCellRange range, int height)
        {
            this.Range = range;
            this.Height = height;
        }
    }

    internal class PendingRowHeightList : List<PendingRowHeight>
    {
        public PendingRowHeightList()
        {
        }
    }
}
