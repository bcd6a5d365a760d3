/*
 * Imports text split by a field separator into worksheet cells, and exports a cell range back as
 * separated text. Import reads one character at a time, tracking a row and a column. Separators
 * advance the column, while CR, LF or CRLF start a new row at the first column. Each field is read
 * by ReadQuotedField or ReadUnquotedField and then stored through SetCellValue or
 * SetCellFromString. In virtual mode those setters raise read events instead of filling the sheet,
 * and import ends as soon as an event leaves NextSheet empty. FixedWidthText reuses both setters.
 */
using System;
using System.IO;
using FlexCel.Core;
using System.Text;

namespace XlsRecords 
{

    internal static class DelimitedText
    {
        #region Import
        internal static void ImportDelimited(TextReader reader, ExcelFile xls, char fieldSeparator, char stringDelimiter, int firstSheetRow, int firstSheetCol, ColumnImportType[] colTypes, string[] allowedFormulaFunctions)
        {
            // activeSheet is built only in virtual mode, and the start-reading handler must put
            // this sheet's name in NextSheet, or nothing is read.
            string[] activeSheet = null;
            if (xls.VirtualMode)
            {
                activeSheet = new string[] { xls.SheetName };
                VirtualCellStartReadingEventArgs e = new VirtualCellStartReadingEventArgs(xls);
                xls.OnVirtualCellStartReading(xls, e);
                if (e.NextSheet != activeSheet[0]) return;
            }

            int r = firstSheetRow;
            int c = firstSheetCol;

            TextTokenReader sr = new TextTokenReader(reader);

            StringBuilder sb = new StringBuilder();
            // b holds the next unconsumed character, or a negative value at end of input. The
            // field readers leave it on the character that ended their field, so that separator or
            // line break is handled on the next pass.
            int b = sr.Read();
            while (b >= 0)
            {
                if (b == stringDelimiter)
                {
                    ReadQuotedField(sr, sb, stringDelimiter, ref b);
                }
                else
                {
                    // A separator only advances the column, so an empty field, like the middle one
                    // in a,,b, writes no cell at all.
                    if (b == fieldSeparator) 
                    {
                        c++; 
                        b = sr.Read();
                        continue;                            
                    }

                    if (b == '\n')
                    {
                        c = firstSheetCol;
                        r++;
                        b = sr.Read();
                        continue;
                    }

                    if (b == '\r')
                    {
                        c = firstSheetCol;
                        r++; 
                        b = sr.Read();
                        // CRLF counts as a single line break; a lone CR also ends a row.
                        if (b == '\n') { b = sr.Read(); continue; }
                        continue;
                    }
					
                    ReadUnquotedField(sr, fieldSeparator, sb, ref b);
                }

                // colTypes is indexed relative to firstSheetCol, and fields past its end fall
                // through to SetCellFromString. Skip drops the field, but the column position
                // still counts, so that sheet column stays empty.
                if (colTypes != null && c - firstSheetCol < colTypes.Length)
                {
                    switch (colTypes[c - firstSheetCol])
                    {
                        case ColumnImportType.Skip:
                            continue;

                        case ColumnImportType.Text:
                            // A false return means the virtual-mode handler asked to stop, so the
                            // import ends at once.
                            if (!SetCellValue(xls, r, c, sb.ToString(), activeSheet)) return;
                            break;

                        default:
                            if (!SetCellFromString(xls, r, c, sb.ToString(), allowedFormulaFunctions, activeSheet)) return;
                            break;
                    }
                    continue;
                }

                if (!SetCellFromString(xls, r, c, sb.ToString(), allowedFormulaFunctions, activeSheet)) return;
            }
        }

        internal static bool SetCellValue(ExcelFile xls, int row, int col, string strVal, string[] activeSheet)
        {
            if (xls.VirtualMode)
            {
                // Passes the raw string with XF -1, unlike SetCellFromString, which converts the
                // text and supplies a format.
                VirtualCellReadEventArgs e = new VirtualCellReadEventArgs(new CellValue(xls.ActiveSheet, row, col, strVal, -1), activeSheet[0], activeSheet);
                xls.OnVirtualCellRead(xls, e);
                return !string.IsNullOrEmpty(e.NextSheet);		
            }
            xls.SetCellValue(row, col, strVal);
            return true;
        }


        internal static bool SetCellFromString(ExcelFile xls, int row, int col, string strVal, string[] allowedFormulaFunctions, string[] activeSheet)
        {
            if (xls.VirtualMode)
            {
                int format = 0;
                // ConvertString turns the text into a typed value and reports the format it picked
                // through format, which then becomes the cell's XF.
                CellValue value = new CellValue(xls.ActiveSheet, row, col, xls.ConvertString(new TRichString(strVal), ref format, allowedFormulaFunctions), -1);
                if (value.Value is DateTime) value.Value = TExcelTypes.ConvertToAllowedObject(value.Value, xls.OptionsDates1904);
                value.XF = format;
                VirtualCellReadEventArgs e = new VirtualCellReadEventArgs(value, activeSheet[0], activeSheet);
                xls.OnVirtualCellRead(xls, e);
                return !string.IsNullOrEmpty(e.NextSheet);
            }
            xls.SetCellFromString(row, col, strVal, allowedFormulaFunctions);
            return true;
        }
        #endregion

        #region Exports
        internal static void Write(TextWriter writer, ExcelFile xls, char fieldSeparator, TXlsCellRange range, bool exportHidden)
        {
            // With no range, export covers A1 through the sheet's row count and column count.
            if (range == null) range = new TXlsCellRange(1, 1, xls.RowCount, xls.GetColCount(xls.ActiveSheet, false));

            for (int r = range.Top; r <= range.Bottom; r++)
            {
                if (!exportHidden && xls.GetRowHidden(r)) continue;

                for (int c = range.Left; c <= range.Right; c++)
                {
                    if (!exportHidden && xls.GetColHidden(c)) continue;

                    string s = xls.GetStringFromCell(r, c).ToString();

                    // Quoting is triggered by the separator, a double quote, CR or LF, and always
                    // uses the double quote, whatever delimiter an import used.
                    if (s.IndexOf(fieldSeparator) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf("\r") >= 0 || s.IndexOf("\n") >= 0)
                    {
                        s = QuoteString(s, "\"");
                    }

                    writer.Write(s);

                    if (c < range.Right) writer.Write(fieldSeparator); else writer.Write(RuntimeCompat.GetNewLine());
                }
            }
        }

        internal static void Write(TextWriter writer, ExcelFile xls, char fieldSeparator, bool exportHidden)
        {
            Write(writer, xls, fieldSeparator, null, exportHidden);
        }
        #endregion

        #region Utilities
        private static string QuoteString(string s, string delimiter)
        {
            // Doubles each inner delimiter, so a"b becomes "a""b".
            return delimiter + s.Replace(delimiter, delimiter + delimiter) + delimiter;
        }

        private static void ReadQuotedField(TextTokenReader sr, StringBuilder sb, char stringDelimiter, ref int b)
        {
            // hadDelimiter is true just after an unpaired delimiter. A pair of delimiters yields
            // one literal delimiter, while a delimiter followed by anything else closes the field.
            // For "a""b", the flag rises and falls on the pair, the final quote sets it, and the
            // comma returns with b on the comma, giving a"b.
            bool hadDelimiter = false;

            sb.Length = 0;
            while (b >= 0)
            {
                b = sr.Read();
                // If input ends inside the quotes, the text read so far is kept, and the caller
                // still stores it.
                if (b < 0) return;
                if (b != stringDelimiter) 
                {
                    if (hadDelimiter) return;
                }
                if (hadDelimiter || b != stringDelimiter)
                {
                    sb.Append((char)b);
                }
                hadDelimiter = (b == stringDelimiter && !hadDelimiter);
            }
        }

        private static void ReadUnquotedField(TextTokenReader sr, char delimiter, StringBuilder sb, ref int b)
        {
            sb.Length = 0;
            // b is the field's first character, already read by the caller.
            sb.Append((char)b);
            while (b >= 0)
            {
                b = sr.Read();
                // Returns with b on the terminator, so the caller's loop handles it.
                if (b == delimiter || b == '\r' || b == '\n' || b < 0) return;
                sb.Append((char)b);
            }
        }
        #endregion
    }
}
