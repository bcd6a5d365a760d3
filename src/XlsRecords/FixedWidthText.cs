/*
 * Reads lines of fixed-width text into worksheet cells, and writes a cell range as padded
 * fixed-width lines. Import slices each line by the given widths and stores the pieces through
 * DelimitedText.SetCellValue or SetCellFromString, so it follows the same virtual-mode stop rules
 * as delimited import. Export walks each visible row column by column and gets each cell's width
 * from fixedLenghts or from column widths. When formatted is set, it emulates horizontal
 * alignment, merged cells and text spilling into empty neighbours, using GetCellAlignment and
 * WriteAlignmentSpaces.
 */
using System;
using FlexCel.Core;
using System.IO;

namespace XlsRecords 
{
    internal static class FixedWidthText
    {
        #region Import
        internal static void ImportFixedWidth(TextReader reader, ExcelFile xls, int[] fixedLenghts, int firstSheetRow, int firstSheetCol, ColumnImportType[] colTypes, string[] allowedFormulaFunctions)
        {
            string[] activeSheet = null;
            if (xls.VirtualMode)
            {
                activeSheet = new string[] { xls.SheetName };
                VirtualCellStartReadingEventArgs e = new VirtualCellStartReadingEventArgs(xls);
                xls.OnVirtualCellStartReading(xls , e);
                if (e.NextSheet != activeSheet[0]) return;
            }

            // r starts one above firstSheetRow because it is incremented for every line read,
            // including empty lines, which produce a row with no cells.
            int r = firstSheetRow - 1;
            TextTokenReader sr = new TextTokenReader(reader);

            while (true)
            {
                string line = sr.ReadLine();
                if (line == null) return;
                r++;
                int c = firstSheetCol;

                int start = 0;
                for (int i = 0; i < fixedLenghts.Length; i++)
                {
                    // A short line stops early and its last piece is cut to what remains; text
                    // beyond the sum of widths is ignored. Widths 3,4 on abcdefghij give abc and
                    // defg.
                    if (line.Length <= start) break;
                    int len = Math.Min(fixedLenghts[i], line.Length - start);
                    string s = line.Substring(start, len);
                    start += len;

                    if (colTypes != null && i < colTypes.Length)
                    {
                        switch (colTypes[i])
                        {
                            // Unlike delimited import, Skip does not advance c, so the next kept
                            // piece lands in the same sheet column.
                            case ColumnImportType.Skip:
                                continue;

                            case ColumnImportType.Text:
                                if (!DelimitedText.SetCellValue(xls, r, c, s.ToString(), activeSheet)) return;
                                c++;
                                break;

                            default:
                                if (!DelimitedText.SetCellFromString(xls, r, c, s.ToString(), allowedFormulaFunctions, activeSheet)) return;
                                c++;
                                break;
                        }
                        continue;
                    }

                    if (!DelimitedText.SetCellFromString(xls, r, c, s.ToString(), allowedFormulaFunctions, activeSheet)) return;
                    c++;
                }
            }
        }
        #endregion

        #region Export
        internal static void Write(TextWriter writer, ExcelFile xls, TXlsCellRange range, int[] fixedLenghts, int pixelDistance, bool exportHidden, bool formatted)
        {
            if (range == null) range = new TXlsCellRange(1, 1, xls.RowCount, xls.GetColCount(xls.ActiveSheet, false));
            for (int r = range.Top; r <= range.Bottom; r++)
            {
                if (!exportHidden && xls.GetRowHidden(r)) continue;

                // len counts exported columns and indexes fixedLenghts. lastLen holds blank width
                // not yet written, from empty cells or the leading cells of an aligned merge.
                // extra holds carried text: either overflow from a cell too narrow for it, or a
                // merged range's content.
                int len = 0;
                // Widths are measured against the range's first column, which maps to
                // pixelDistance characters.
                double baseWidth = xls.GetColWidth(range.Left);
                string extra = string.Empty;
                int lastLen = 0;


                bool isMerged = false;
                THFlxAlignment mergedAlign = THFlxAlignment.general;
                TCellType mergedType = TCellType.Unknown;
                int mergedCellPixelLen = 0;

                for (int c = range.Left; c <= range.Right; c++)
                {
                    if (!exportHidden && xls.GetColHidden(c)) continue;
                    string s = xls.GetStringFromCell(r, c).ToString();
                    TFlxFormat fmt = null;
                    if (formatted) fmt = xls.GetCellVisibleFormatDef(r, c);
                    // An empty cell takes over any carried text, which is how overflow spills into
                    // empty neighbours.
                    if (string.IsNullOrEmpty(s)) s = extra;
                    int lenCell = 0;

                    if (fixedLenghts == null)
                    {
                        if (pixelDistance <= 0)
                        {
                            // Without pixelDistance each cell is exactly as wide as its text, so
                            // nothing gets padded.
                            lenCell = s.Length;
                        }
                        else if (baseWidth <= 0)
                        {
                            lenCell = 0;
                        }
                        else
                        {
                            // pixelDistance 8 with a first column width of 2000 and this column at
                            // 3000 gives 8*3000/2000 = 12 characters.
                            lenCell = (int)Math.Round(((double)pixelDistance) * xls.GetColWidth(c) / baseWidth);
                        }
                    }
                    else
                    {
                        // Columns beyond the supplied widths are dropped for the rest of the row.
                        if (len >= fixedLenghts.Length) break;
                        lenCell = fixedLenghts[len];
                    }

                    len++;
                    if (isMerged)
                    {
                        // Sums widths across a merged span and restarts at each non-merged cell;
                        // centering uses this total.
                        mergedCellPixelLen += lenCell;
                    } 
                    else
                    {
                        mergedCellPixelLen = lenCell;
                    }

                    if (s.Length == 0)
                    {
                        // An empty cell writes nothing yet. Its width waits in lastLen, to be
                        // written as leading spaces or absorbed by a later aligned cell.
                        lastLen += lenCell;
                    }
                    else
                    {
                        THFlxAlignment halign = THFlxAlignment.left;

                        TCellType cellType = TCellType.Unknown;
                        if (isMerged)
                        {
                            halign = mergedAlign;
                            cellType = mergedType;
                        } else
                        {
                            object o = xls.GetCellValue(r, c);
                            TFormula f = o as TFormula;
                            if (f != null) o = f.Result;
                            cellType = TExcelTypes.ObjectToCellType(o);

                            // Alignment from the format applies only while nothing is carried, so
                            // spilled text stays left aligned.
                            if (formatted && fmt != null && extra.Length == 0) halign = FixedWidthText.GetCellAlignment(cellType, fmt);
                        }

                        if (halign == THFlxAlignment.left)
                        {
                            // Left-aligned content is preceded by the pending blank width, so
                            // earlier empty cells become spaces.
                            writer.Write(new string(' ', lastLen));
                        }
                        else
                        {
                            TXlsCellRange merged = xls.CellMergedBounds(r, c);
                            isMerged = merged.Right > c;

                            // For a centered or right-aligned merge, each cell before the last
                            // only adds its width to lastLen. The first cell also stores its text,
                            // alignment and type, so the last cell can write them across the whole
                            // span.
                            if (merged.Right > c)
                            {
                                lastLen += lenCell;
                                if (c != merged.Left) continue;
                                extra = s;
                                mergedAlign = halign;
                                mergedType = cellType;
                                continue;
                            }
                            else if (merged.Right > merged.Left)
                            {
                                s = extra;
                                extra = string.Empty;
                            }

                            mergedAlign = THFlxAlignment.left;
                            mergedType = TCellType.Unknown;
                            isMerged = false;

                            // Pending blank width joins this cell's width, so right-aligned or
                            // centered text can use the empty space to its left.
                            lenCell += lastLen;
                        }
                        lastLen = 0;
                        if (s.Length > lenCell)
                        {
                            // Text too long for its width: right-aligned numbers become a run of
                            // '#' characters, other right-aligned text keeps its rightmost
                            // characters, and anything else keeps its leftmost.
                            if (formatted && halign == THFlxAlignment.right)
                            {
                                if (cellType == TCellType.Number)
                                {
                                    writer.Write(new string('#', lenCell));
                                }
                                else
                                {
                                    writer.Write(s.Substring(s.Length - lenCell));
                                }
                            }
                            else
                            {
                                writer.Write(s.Substring(0, lenCell));
                            }

                            if (formatted && halign != THFlxAlignment.right)
                            {
                                // When formatted, the cut-off tail is carried on to the following
                                // empty cells.
                                extra = s.Substring(lenCell);
                            }
                        }
                        else
                        {
                            int spaces = lenCell - s.Length;
                            // WriteAlignmentSpaces writes any leading spaces itself and returns
                            // how many trailing spaces remain.
                            if (formatted && extra.Length == 0) spaces = WriteAlignmentSpaces(writer, halign, s.Length, lenCell, mergedCellPixelLen);
                            writer.Write(s);
                            if (spaces > 0) writer.Write(new string(' ', spaces));
                            extra = string.Empty;
                        }
                    }
                }

                // Carried text still pending at the end of the row is written in full.
                if (formatted && extra.Length > 0) writer.Write(extra);

                extra = string.Empty;
                writer.Write(RuntimeCompat.GetNewLine());
            }
        }

        /// <summary>
        /// Returns the number of spaces we have to write after the content to emulate the halign.
        /// </summary>
        private static int WriteAlignmentSpaces(TextWriter writer, THFlxAlignment halign, int contentLen, int currentPixelLen, int mergedPixelLen)
        {
            int spaces = currentPixelLen - contentLen;

            switch (halign)
            {
                case THFlxAlignment.center:
                    // Centers over the merged width and places any extra current width in front.
                    // With current 12, merged 8 and content 4, space1 is 2, leading is 12-8+2 = 6
                    // and trailing is 8-2-4 = 2, for 12 in total. Content wider than the merged
                    // width gets all padding in front and returns 0.
                    int space1 = (mergedPixelLen - contentLen) / 2;
                    if (space1 < 0)
                    {
                        writer.Write(new string(' ', spaces));
                        return 0;
                    }
                    int space0 = currentPixelLen - mergedPixelLen + space1;

                    writer.Write(new string(' ', space0));
                    return mergedPixelLen - space1 - contentLen;

                case THFlxAlignment.right:
                    writer.Write(new string(' ', spaces));
                    return 0;
            }

            // Left and any other alignment pad after the content.
            return spaces;
        }

        /// <summary>
        /// Reduces a format's alignment to the three that export emulates. General depends on the
        /// value type, both centering modes become center, right stays right, and every other mode
        /// counts as left.
        /// </summary>
        public static THFlxAlignment GetCellAlignment(TCellType cellType, TFlxFormat fmt)
        {
            switch (fmt.HAlignment)
            {
                case THFlxAlignment.general:
                    return GetGeneralAlignment(cellType);

                case THFlxAlignment.center:
                case THFlxAlignment.center_across_selection:
                    return THFlxAlignment.center;

                case THFlxAlignment.right:
                    return THFlxAlignment.right;

                default:
                    return THFlxAlignment.left;
            }
        }

        private static THFlxAlignment GetGeneralAlignment(TCellType cellType)
        {
            // Under general alignment, booleans and errors center, strings and unknown values go
            // left, and any other type goes right.
            switch (cellType)
            {
                case TCellType.Bool:
                case TCellType.Error:
                    return THFlxAlignment.center;

                case TCellType.String:
                case TCellType.Unknown:
                    return THFlxAlignment.left;

                default:
                    return THFlxAlignment.right;
            }
        }
        #endregion
    }
}
