/*
 * Reads worksheet row and cell XML into row and cell records and writes them back out, along with
 * rich-text runs and a plain list of named groups. RowReader.ReadRow turns the row attributes into
 * a RowRecord, then passes each c child to ReadCell. ReadCell chooses between ReadFormula and
 * GetConstantCell based on the t attribute and the child elements. Array and data-table ranges
 * come back through a CellRangePair so ReadRow can fill the covered cells. Shared formulas live in
 * a dictionary keyed by si, which the caller carries across rows: the first occurrence is parsed
 * and stored, and later cells with that si reuse its tokens. RowWriter mirrors the layout on save,
 * and RichTextWriter splits text into r runs by font.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using FlexCel.XlsAdapter;
using FlexCel.Core;
using System.Globalization;
using System.Security;
using Support;

namespace XlsRecords
{
	#region XmlRowHandling
	internal static class RowReader
	{
		internal static void ReadRow(ExcelFile xls, SharedStringTable sharedStrings, VirtualCellReader containerRow, WorkbookReader rd, ChartBuildContext context, int sheet, ref int nextRow, Dictionary<int, SharedFormula> sharedFormulas, ref bool anyNonContiguousCell, bool date1904)
		{
			// nextRow is zero-based and carries over from the previous row. Without an r attribute
			// the default nextRow+2 minus 1 gives the next row: a previous row of 4 yields 5. With
			// r="10" it becomes 9.
			nextRow = rd.GetAttributeAsInt("r", nextRow + 2) - 1;
			int xf = rd.GetAttributeAsInt("s", 0);
			bool customFormat = rd.GetAttributeAsBool("customFormat", false);
			// Heights are read in points and stored in twentieths, truncated: ht="15" gives 300.
			// The default is the context's default height divided by 20.
			double h = rd.GetAttributeAsDouble("ht", GetRowHeight(context));
			bool customHeight = rd.GetAttributeAsBool("customHeight", false);
			bool collapsed = rd.GetAttributeAsBool("collapsed", false);
			bool hidden = rd.GetAttributeAsBool("hidden", false);
			int outlineLevel = rd.GetAttributeAsInt("outlineLevel", 0);
			bool ph = rd.GetAttributeAsBool("ph", false);
			bool tt = rd.GetAttributeAsBool("thickTop", false);
			bool tb = rd.GetAttributeAsBool("thickBot", false);

			RowRecord bi = new RowRecord(xf, customFormat, (int)(h * 20), customHeight, collapsed, hidden, outlineLevel, ph, tt, tb);
			// The row record is registered only when there is no container; with a container, only
			// the cells are passed on.
			if (containerRow == null)
				context.CellData.AddRow(nextRow, bi);
			
			int col = -1;

			string name = rd.GetName();
			bool skipUntilEndCell = rd.IsEmptyElement();

			// An empty row element is consumed and leaves the row with no cells.
			if (skipUntilEndCell)
			{
				rd.Read();
				return;
			}

			if (!rd.Read()) return;

			bool hasContainer = containerRow != null;
			// Each case must consume its whole child element, or this loop would not reach the
			// row's end tag.
			while (!rd.AtEndTag(name))
			{
				switch (rd.GetElementName())
				{
					case "c":
						CellRangePair ranges;
						// col is passed by reference so a cell without r continues one column past
						// the previous cell.
						CellRecord xb = ReadCell(xls, rd, sheet, nextRow, ref col, sharedStrings, xls, sharedFormulas, out ranges, date1904);
						context.CellData.SetCell(xb, nextRow, containerRow);
						// The container can ask to stop reading; this returns with the reader
						// still inside the row.
						if (hasContainer && containerRow.get_ShouldSkipSheet())
							return;

						// ReadFormula sets at most one of the two ranges: First for an array
						// formula, Second for a data table.
						if (ranges.First != null)
						{
							SetMergeCells(context, ref anyNonContiguousCell, ranges.First, xb, containerRow);
						}
						else if (ranges.Second != null)
						{
							SetMergeCells(context, ref anyNonContiguousCell, ranges.Second, xb, containerRow);
						}

						break;
					default:
						// Unrecognized children are kept as raw XML attachments on the row;
						// RowWriter writes them back after the cells.
						bi.AddAttachment(new FormatItem(rd.ReadOuterXml()));
						break;
				}
			}
		}

		private static double GetRowHeight(ChartBuildContext xlsx)
		{
			return xlsx.GetDefaultRowHeight() / 20d;
		}

		/// <summary>
		/// anyNonContiguousCell is sticky: once any range spans more than one row or column, it
		/// stays true for later calls. The cell must be a FormulaRecord, otherwise an internal
		/// error is thrown. With a container, the range is handed over as a shared formula; without
		/// one, every cell in the range except the top-left gets its own formula record, with
		/// copied tokens and the anchor's format and flags.
		/// </summary>
		private static void SetMergeCells(ChartBuildContext xlsx, ref bool anyNonContiguousCell, TXlsCellRange range, CellRecord xb, VirtualCellReader rows)
		{
			if (!anyNonContiguousCell)
			{
				anyNonContiguousCell =
					   range.RowCount > 1
					|| range.ColCount > 1;
			}

			FormulaRecord f = xb as FormulaRecord;
			if (f == null) FlxMessages.ThrowException(FlxErr.ErrInternal);
			if (rows != null)
			{
				rows.AddSharedFormula(range, f);
				return;
			}

			for (int i = range.Top; i <= range.Bottom; i++)
				for (int j = range.Left; j <= range.Right; j++)
				{
					if (i == range.Top && j == range.Left) continue;

					FormulaRecord bf = new FormulaRecord(f.FormatIndex, i, j, null, f.XF, f.GetTokensCopy(), null, null, f.Flags, false, 0, f.ShouldAssign);
					xlsx.CellData.SetCell(bf, i, rows);
				}
		}

		/// <summary>
		/// Only the column letters of r are used, and the row comes from rowIndex.
		/// ParseColumnLetters gives a one-based column, so "C7" yields 3, then 2. A negative result
		/// throws ErrInvalidRef.
		/// </summary>
		internal static CellRecord ReadCell(ExcelFile SourceWorkbook, WorkbookReader rd, int sourceSheet, int rowIndex, ref int col, SharedStringTable sharedStrings, IFlexCelFontList fontList, Dictionary<int, SharedFormula> sharedFormulas, out CellRangePair ranges, bool date1904)
		{
			ranges = default(CellRangePair);
			string ra = rd.GetAttribute("r");
			if (ra != null && ra.Trim().Length > 0)
			{
				if (TCellAddress.ParseColumnLetters(ra, 0, out col) < 0)
					FlxMessages.ThrowException(FlxErr.ErrInvalidRef, ra);
				col--;
			}
			else col++;

			int xf = rd.GetAttributeAsInt("s", 0);

			string v = null;
			TRichString rt = null;
			FormulaRecord sf = null;
			FormatItem res = null;
			string t = rd.GetAttribute("t");
			string name = rd.GetName();

			// An empty c element becomes a blank cell that keeps its style index.
			if (rd.IsEmptyElement())
			{
				rd.Read();
				return new BlankCell(col, xf);
			}

			if (!rd.Read()) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			// Only the last unrecognized child survives in res, because each one overwrites the
			// previous value.
			while (!rd.AtEndTag(name))
				switch (rd.GetElementName())
				{
					case "f":
						sf = ReadFormula(SourceWorkbook, sourceSheet, rowIndex, col, xf, rd, sharedFormulas, out ranges);
						break;
					case "is":
						rt = LabelData.Create(rd, fontList);
						break;
					case "v":
						v = rd.ReadElementText();
						break;
					default:
						res = new FormatItem(rd.ReadOuterXml());
						break;
				}

			// Reached both with no f child and when ReadFormula returned null for empty formula
			// text.
			if (sf == null)
			{
				CellRecord cell = GetConstantCell(col, xf, v, rt, t, sharedStrings, fontList, date1904);
				if (cell != null) cell.AddAttachment(res);
				return cell;
			}

			SetFormulaValue(sf, v, t);
			sf.AddAttachment(res);
			return sf;
		}

		/// <summary>
		/// Dispatches on t. A missing or unrecognized t falls through to numeric parsing, and empty
		/// text there gives a blank cell. Numbers are parsed with the invariant culture and stored
		/// as RkCell when IsEncodable allows, otherwise as NumberCell.
		/// </summary>
		private static CellRecord GetConstantCell(int col, int xf, string v, TRichString rt, string t, SharedStringTable sharedStrings, IFlexCelFontList fontList, bool date1904)
		{
			if (t != null)
			{
				switch (t)
				{
					case "b":
						return new BoolErrCell(col, xf, ValueConverter.ParseBoolean(v));

					case "e":
						return new BoolErrCell(col, xf, TFormulaMessages.StringToErrorValue(v, true));

					case "inlineStr":
						// An inlineStr cell without an is child gets an empty rich string.
						if (rt == null) rt = new TRichString();
						return new SharedStringCell(col, xf, sharedStrings, fontList, rt);

					case "s":
						return new SharedStringCell(col, xf, Convert.ToInt64(v), sharedStrings, fontList);

					case "str":
						return new StringCell(v, col, xf);

					case "d":
						// Dates are parsed with the invariant culture. Values with a Local or Utc
						// kind are converted to UTC first, and the serial number respects the 1904
						// date system flag.
						DateTime dt = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
						double d = FlxDateTime.ToOADate(dt.Kind == DateTimeKind.Unspecified ? dt : dt.ToUniversalTime(), date1904);
						if (RkCell.IsEncodable(d))
							return new RkCell(col, xf, d);
						return new NumberCell(col, xf, d);

					default:
						break;
				}
			}

			if (string.IsNullOrEmpty(v)) return new BlankCell(col, xf);
			double value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
			if (RkCell.IsEncodable(value))
				return new RkCell(col, xf, value);
			return new NumberCell(col, xf, value);
		}

		/// <summary>
		/// Stores the cached result of a formula. A missing v leaves no cached value. Shared or
		/// inline string types are rejected as invalid for formula cells, and any other t is parsed
		/// as an invariant-culture double.
		/// </summary>
		private static void SetFormulaValue(FormulaRecord formula, string v, string t)
		{
			if (v == null)
			{
				formula.Value = null;
				return;
			}

			switch (t)
			{
				case "b":
					formula.Value = ValueConverter.ParseBoolean(v);
					return;
				case "e":
					formula.Value = TFormulaMessages.StringToErrorValue(v, true);
					return;
				case "inlineStr":
				case "s":
					ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
					return;
				case "str":
					formula.Value = v;
					return;
			}

			formula.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The ca attribute sets bit 1 of options, aca sets bit 1 of arrayOptions, and bx becomes
		/// the assign flag.
		/// </summary>
		private static FormulaRecord ReadFormula(ExcelFile SourceWorkbook, int sourceSheet, int row, int col, int xf, WorkbookReader rd, Dictionary<int, SharedFormula> sharedFormulas, out CellRangePair ranges)
		{
			string t = rd.GetAttribute("t");
			ranges = default(CellRangePair);
			ParsedTokens arrayTokens = null;
			bool invalidSharedFormula = false;
			int sharedFormulaPosition = rd.GetAttributeAsInt("si", -1);
			bool calculateAlways = rd.GetAttributeAsBool("ca", false);
			int options = 0;
			if (calculateAlways) options |= 1;
			int arrayOptions = 0;
			if (rd.GetAttributeAsBool("aca", false)) arrayOptions |= 1;
			bool assign = rd.GetAttributeAsBool("bx", false);

			switch (t)
			{
				case "array":
					ranges.First = ReadRange(SourceWorkbook, rd);
					break;

				// Data-table formulas have no text to parse. The cell gets a what-if reference to
				// the table's top-left corner, and the table settings go into a RangeShiftRecord.
				case "dataTable":
					ranges.Second = ReadRange(SourceWorkbook, rd);
					TXlsCellRange tableRange = ranges.Second;
					FormulaRecord table = new FormulaRecord(6, row, col, null, xf,
						new ParsedTokens(new FormulaNode[] { new WhatIfTableReference(tableRange.Top, tableRange.Left) }),
						null, null, options, false, arrayOptions, assign);

					bool oneVariableRow = rd.GetAttributeAsBool("dtr", false);
					bool twoVariables = rd.GetAttributeAsBool("dt2D", false);
					bool deletedRow1 = rd.GetAttributeAsBool("del1", false);
					bool deletedRow2 = rd.GetAttributeAsBool("del2", false);
					TCellAddress r1 = ReadRef(rd, "r1");
					TCellAddress r2 = ReadRef(rd, "r2");

					// Flag bits: 1 for ca, 4 for dtr, 8 for dt2D, 16 and 32 for del1 and del2. A
					// deleted input reference is reset to (0,0), which becomes -1,-1 after the
					// one-based adjustment below.
					int flags = 0;
					if (calculateAlways) flags |= 1;
					if (oneVariableRow) flags |= 4;
					if (twoVariables) flags |= 8;
					if (deletedRow1)
					{
						flags |= 16;
						r1 = new TCellAddress(0, 0);
					}
					if (deletedRow2)
					{
						flags |= 32;
						r2 = new TCellAddress(0, 0);
					}

					table.DataTable(new RangeShiftRecord(566, flags, tableRange.Top, tableRange.Left, tableRange.Bottom, tableRange.Right, r1.Row - 1, r1.Col - 1, r2.Row - 1, r2.Col - 1));
					rd.SkipElement();
					return table;

				case "shared":
					// A missing si (-1) skips this block entirely, so the text is parsed like an
					// ordinary formula.
					if (sharedFormulaPosition >= 0)
					{
						SharedFormula value;
						// A known si reuses the stored tokens, which SetFormula places at this row
						// and column; the element's text is skipped. An unknown si marks this cell
						// as the one whose text must be parsed and stored.
						if (sharedFormulas.TryGetValue(sharedFormulaPosition, out value))
						{
							FormulaRecord ret = new FormulaRecord(6, row, col, ranges.First, xf, null, arrayTokens, null, options, false, arrayOptions, assign);
							ret.SetFormula(value.Tokens, row, col, ProtectionKind.Shared);
							rd.SkipElement();
							return ret;
						}
						invalidSharedFormula = true;
					}
					break;

				default:
					break;
			}

			string v = rd.ReadElementText();

			// Empty formula text yields null, which makes ReadCell build a constant cell instead.
			if (v == null || v.Length == 0)
				return null;

			FormulaParser fctx = new FormulaParser(SourceWorkbook, sourceSheet, true, TFormulaMessages.TokenString(TFormulaToken.fmStartFormula) + v, true, invalidSharedFormula);
			fctx.ResetState();
			// Offsets give the parser the cell's own position, so relative references are resolved
			// from it.
			fctx.SetOffsets(row, col);
			fctx.Parse();
			ParsedTokens fmla = fctx.GetResult();

			if (invalidSharedFormula)
				sharedFormulas.Add(sharedFormulaPosition, new SharedFormula(row, col, fmla.Clone()));

			// For an array formula, the parsed tokens become the array tokens, and the cell
			// formula becomes a pointer to the array's top-left cell.
			if (ranges.First != null)
			{
				arrayTokens = fmla;
				fmla = new ParsedTokens(new FormulaNode[] { new IntegerPairOperand(ranges.First.Top, ranges.First.Left) });
			}

			FormulaRecord result = new FormulaRecord(6, row, col, ranges.First, xf, fmla, arrayTokens, null, options, false, arrayOptions, assign);
			if (invalidSharedFormula)
				result.SetFormula(fmla, row, col, ProtectionKind.Shared);
			return result;
		}

		/// <summary>
		/// A missing attribute yields (0,0).
		/// </summary>
		private static TCellAddress ReadRef(WorkbookReader rd, string a)
		{
			string v = rd.GetAttribute(a);
			if (v != null) return new TCellAddress(v);
			return new TCellAddress(0,0);
		}

		/// <summary>
		/// Rejects a ref that names a sheet and converts one-based bounds to zero-based: "A1:C3"
		/// becomes (0,0,2,2).
		/// </summary>
		private static TXlsCellRange ReadRange(ExcelFile SourceWorkbook, WorkbookReader rd)
		{
			ExcelFile dstfile; int dstFirstSheet; int dstLastSheet;
			string v = rd.GetAttribute("ref");
			int r1, c1, r2, c2;
			TCellAddress.ResolveRangeOrThrow(SourceWorkbook, v, -1, out dstfile, out dstFirstSheet, out dstLastSheet, out r1, out c1, out r2, out c2);
			if (
				dstFirstSheet != -1
				|| dstLastSheet != -1
				)
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);

			return new TXlsCellRange(r1 - 1, c1 - 1, r2 - 1, c2 - 1);
		}

	}
	#endregion

	#region XmlrTExtended
	static class RichTextWriter
	{

		#region Write
		internal static void WriteRichText(ZipPackageWriter wr, IFlexCelFontList fontList, XlsString cell)
		{
			TRTFRun[] runs = TRTFRun.ToRTFRunArray(cell.RichTextRuns);
			string s = cell.Text;
			WriteRichText(wr, fontList, runs, s);
		}

		/// <summary>
		/// With no runs, a bare t element is written. Text before the first run goes into an r with
		/// no rPr. Each run ends at the next run's FirstChar or at the end of the string, and empty
		/// spans are skipped. For "Hello world" with runs at 0 and 6, this writes "Hello " and
		/// "world".
		/// </summary>
		internal static void WriteRichText(ZipPackageWriter wr, IFlexCelFontList fontList, TRTFRun[] runs, string s)
		{
			if (runs.Length == 0)
			{
				WriteTextElement(wr, s);
				return;
			}
			if (runs[0].FirstChar > 0)
			{
				wr.WriteStartElement("r");
				WriteTextElement(wr, s.Substring(0, runs[0].FirstChar));
				wr.WriteEndElement();
			}
			for (int i = 0; i < runs.Length; i++)
			{
				int endRun = (i < runs.Length - 1) ? runs[i + 1].FirstChar : s.Length;
				if (endRun <= runs[i].FirstChar) continue;
				wr.WriteStartElement("r");

				//rPr
				WriteFontProperties(wr, fontList, runs[i].FontIndex);
				WriteTextElement(wr, s.Substring(runs[i].FirstChar, endRun - runs[i].FirstChar));

				wr.WriteEndElement();
			}
		}

		internal static void WriteTextElement(ZipPackageWriter wr, string v)
		{
			wr.WriteElementString("t", v);
		}

		// WriteRPr writes font properties of rich-text parts
		// for the specified run as XML elements into wr.
		// rPr		= 	CT_RPrElt (Run Properties)
		private static void WriteFontProperties(ZipPackageWriter wr, IFlexCelFontList fontList, int fontIndex)
		{
			TFlxFont f = fontList.GetFont(fontIndex);
			wr.WriteStartElement("rPr");

			FontWriter.WriteFont(wr, f, false);
			wr.WriteEndElement();
		}

		internal static void WriteCellText(ZipPackageWriter wr, IFlexCelFontList fontList, XlsString cell)
		{
			if (cell.HasRichText())
			{
				WriteRichText(wr, fontList, cell);
				return;
			}
			WriteTextElement(wr, cell.Text);
		}

		/// <summary>
		/// The rich string's runs and text are passed directly to the run writer, so text without
		/// runs becomes a bare t element.
		/// </summary>
		internal static void WriteCellText(ZipPackageWriter wr, IFlexCelFontList fontList, TRichString rt)
		{
			WriteRichText(wr, fontList, rt.GetRuns(), rt.Value);
		}
		#endregion
	}
	#endregion

	#region XmlRow
	static class RowWriter
	{
		/// <summary>
		/// Serializes a row and all of it's cells.
		/// </summary>
		internal static void WriteRow(ZipPackageWriter wr, ChartBuildContext xls, SheetData sheet, int row, bool onlyValuesAndFormatting)
		{
			// Rows with no entry in the cell store are skipped entirely.
			if (!sheet.GetCells().HasRow(row)) return;
			wr.WriteStartElement("row");
			wr.WriteAttribute("r", row + 1);
			RowRecord ri = sheet.GetCells()[row].RowInfo;

			int size = ri.get_XF();
			if (size != 0) wr.WriteAttribute("s", size);
			wr.WriteAttribute("customFormat", ri.HasXf(), false);
			int pts;
			// ht is written only when the height differs from the default. Values above 8192
			// twentieths are capped, so the largest height written is 409.6.
			if (xls.GetDefaultRowHeight() != ri.Height)
			{
				pts = ri.Height;
				if (pts > 8192) pts = 8192;
				wr.WriteAttribute("ht", pts / 20d);
			}
			wr.WriteAttribute("customHeight", !ri.HasAutoHeight(), false);
			wr.WriteAttribute("collapsed", ri.IsCollapsed(), false);
			wr.WriteAttribute("hidden", ri.IsHidden(), false);
			int outlineLevel = ri.GetRowOutlineLevel();
			if (outlineLevel > 0) wr.WriteAttribute("outlineLevel", outlineLevel);
			wr.WriteAttribute("ph", ri.GhostFlag, false);
			wr.WriteAttribute("thickTop", ri.ExtraAscentFlag, false);
			wr.WriteAttribute("thickBot", ri.ExtraDescentFlag, false);

			// This guard keeps indexing inside the cell collection, so a row past the end is
			// written without cells.
			if (row < sheet.GetCells().get_Count())
				WriteCellsFromRow(wr, row, sheet.GetCells()[row], sheet.GetCells(), onlyValuesAndFormatting);

			wr.WriteAttachments(ri.Attachments);
			wr.WriteEndElement();
		}

		private static void WriteCellsFromRow(ZipPackageWriter wr, int row, RowCells rowXfs, ChartFormatting sheet, bool onlyValuesAndFormatting)
		{
			// PrepareForSave runs before the cells are indexed.
			rowXfs.PrepareForSave();
			for (int i = 0; i < rowXfs.Count; i++)
				WriteCell(wr, row, rowXfs[i], sheet, onlyValuesAndFormatting);
		}

		private static void WriteCell(ZipPackageWriter wr, int row, CellRecord xlsCell, ChartFormatting sheet, bool onlyValuesAndFormatting)
		{
			wr.WriteStartElement("c");
			// Converts zero-based indexes back to an A1 reference: column 2, row 6 gives "C7".
			string rf = TCellAddress.EncodeColumn(xlsCell.Column + 1) + Convert.ToString(row + 1, CultureInfo.InvariantCulture);
			wr.WriteAttribute("r", rf);
			if (xlsCell.XF != 0) wr.WriteAttribute("s", xlsCell.XF);
			xlsCell.WriteXml(wr, row, sheet, onlyValuesAndFormatting);
			wr.WriteAttachments(xlsCell.Attachments);
			wr.WriteEndElement();
		}
	}
	#endregion

	#region XRow
	/// <summary>
	/// A plain list of named groups that allows duplicates. Add returns the group it was given.
	/// </summary>
	internal class NamedGroupCollection: IEnumerable<NamedGroup>
	{
		List<NamedGroup> Groups = new List<NamedGroup>();
		public NamedGroupCollection()
		{
		}
		public void Clear()
		{
			Groups.Clear();
		}

		public NamedGroup Add(NamedGroup c)
		{
			Groups.Add(c);
			return c;
		}

		public int Count { get { return Groups.Count; } }

		public IEnumerator<NamedGroup> GetEnumerator()
		{
			return Groups.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return Groups.GetEnumerator();
		}
	}
	#endregion

}
