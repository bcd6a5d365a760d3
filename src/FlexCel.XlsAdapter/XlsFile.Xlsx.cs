/*
 * Saves the workbook's sheets, cells, styles, defined names and document properties as an xlsx
 * package, and loads them back from one. Saving writes workbook.xml first, then converts every
 * sheet's cells into cell records that fill one shared string table, and only after that writes
 * the sheet parts, styles.xml, sharedStrings.xml and docProps/core.xml. Loading reads styles and
 * shared strings before workbook.xml, then each sheet part, then the core and extended property
 * parts. Both directions move between the 1-based rows, columns and sheet indexes kept in TSheet
 * and the 0-based ones used by the records and by the xlsx attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using FlexCel.Core;
using Support;
using XlsRecords;
using ZipPackageWriter = XlsRecords.ZipPackageWriter;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Reads and writes the workbook as xlsx, through the OPC package reader and writer (Support.PackageReader/PackageWriter).
	/// </summary>
	public partial class XlsFile
	{
		/// <summary>
		/// Namespace of the SpreadsheetML parts; MainNs is passed to WorkbookReader.Open when
		/// styles, shared strings and sheets are read.
		/// </summary>
		private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		/// <summary>
		/// Base of every relationship type used here, and the namespace of the r:id attribute on
		/// each sheet element.
		/// </summary>
		private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		private const string RelWorksheet = RelNs + "/worksheet";
		private const string RelStyles = RelNs + "/styles";
		private const string RelSharedStrings = RelNs + "/sharedStrings";
		/// <summary>
		/// Prefix of each part's content type; callers append the suffix, such as "worksheet+xml".
		/// </summary>
		private const string MimeMain = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

		/// <summary>
		/// Root relationship type of docProps/core.xml; unlike the others it is not built on RelNs.
		/// </summary>
		private const string RelCoreProperties = "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties";
		/// <summary>
		/// Root relationship type of docProps/app.xml; it is only looked up when loading.
		/// </summary>
		private const string RelExtendedProperties = RelNs + "/extended-properties";
		private const string CorePropertiesNs = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
		private const string DcNs = "http://purl.org/dc/elements/1.1/";
		private const string DcTermsNs = "http://purl.org/dc/terms/";

		/// <summary>The elements of docProps/core.xml and app.xml, with their namespace, and the summary property each holds.</summary>
		private static readonly object[][] PropertyElements = {
			new object[] { "title", DcNs, TPropertyId.Title }, new object[] { "subject", DcNs, TPropertyId.Subject },
			new object[] { "creator", DcNs, TPropertyId.Author }, new object[] { "keywords", CorePropertiesNs, TPropertyId.Keywords },
			new object[] { "description", DcNs, TPropertyId.Comments }, new object[] { "lastModifiedBy", CorePropertiesNs, TPropertyId.LastSavedBy },
			new object[] { "revision", CorePropertiesNs, TPropertyId.RevisionNumber }, new object[] { "lastPrinted", CorePropertiesNs, TPropertyId.LastPrinted },
			new object[] { "created", DcTermsNs, TPropertyId.CreateTimeDate }, new object[] { "modified", DcTermsNs, TPropertyId.LastSavedTimeDate },
			new object[] { "Application", null, TPropertyId.NameOfCreatingApplication }, new object[] { "Template", null, TPropertyId.Template } };

		/// <summary>The number formats Excel knows by id without writing them.</summary>
		internal static readonly string[] BuiltInNumFmts = {
			"", "0", "0.00", "#,##0", "#,##0.00", null, null, null, null, "0%", "0.00%", "0.00E+00", "# ?/?", "# ??/??",
			"m/d/yyyy", "d-mmm-yy", "d-mmm", "mmm-yy", "h:mm AM/PM", "h:mm:ss AM/PM", "h:mm", "h:mm:ss", "m/d/yyyy h:mm",
			null, null, null, null, null, null, null, null, null, null, null, null, null, null,
			"#,##0 ;(#,##0)", "#,##0 ;[Red](#,##0)", "#,##0.00;(#,##0.00)", "#,##0.00;[Red](#,##0.00)", null, null, null, null,
			"mm:ss", "[h]:mm:ss", "mmss.0", "##0.0E+0", "@" };

		/// <summary>
		/// Opens a new package part as an XmlWriter with a content type of MimeMain plus mime. It
		/// uses UTF-8 without a byte order mark, leaves the part stream open when the writer is
		/// disposed, and writes a declaration with standalone set to yes.
		/// </summary>
		private static XmlWriter CreateXml(PackageWriter pw, string part, string mime)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.CloseOutput = false;
			settings.Encoding = new UTF8Encoding(false);
			XmlWriter Result = XmlWriter.Create(pw.CreatePart(part, MimeMain + mime).GetStream(), settings);
			Result.WriteStartDocument(true);
			return Result;
		}

		/// <summary>
		/// Writes the whole workbook as a zip package to aStream. Relationship ids are fixed by
		/// position: rId1 to rIdN are the N sheets under workbook.xml, rIdN+1 is styles and rIdN+2
		/// is shared strings. At the root, rId1 is the workbook and rId2 is the core properties.
		/// For example, with 3 sheets, styles is rId4 and sharedStrings is rId5.
		/// </summary>
		private void SaveXlsx(Stream aStream)
		{
			using (ZipPackageWriter zw = new ZipPackageWriter(aStream, true))
			{
				PackageWriter pw = zw.Package;
				pw.AddRelationship("/", "xl/workbook.xml", SheetVisibility.Internal, RelNs + "/officeDocument", "rId1");
				using (XmlWriter xw = CreateXml(pw, "/xl/workbook.xml", "sheet.main+xml"))
				{
					xw.WriteStartElement("workbook", MainNs);
					xw.WriteAttributeString("xmlns", "r", null, RelNs);
					// workbookPr is written only for the 1904 date system; without it the 1900
					// system is assumed, which is also how OpenXlsx reads a missing date1904.
					if (FDates1904)
					{
						xw.WriteStartElement("workbookPr");
						xw.WriteAttributeString("date1904", "1");
						xw.WriteEndElement();
					}
					xw.WriteStartElement("sheets");
					for (int i = 0; i < FSheets.Count; i++)
					{
						xw.WriteStartElement("sheet");
						xw.WriteAttributeString("name", FSheets[i].Name);
						// sheetId and the r:id number both follow the sheet's position, so the
						// third sheet gets sheetId 3 and rId3, matching the relationship added in
						// the later loop.
						xw.WriteAttributeString("sheetId", Str(i + 1));
						if (FSheets[i].Visible != TXlsSheetVisible.Visible) xw.WriteAttributeString("state", FSheets[i].Visible == TXlsSheetVisible.Hidden ? "hidden" : "veryHidden");
						xw.WriteAttributeString("id", RelNs, "rId" + Str(i + 1));
						xw.WriteEndElement();
					}
					xw.WriteEndElement();
					WriteDefinedNamesXml(xw);
					xw.WriteEndDocument();
				}
				SharedStringTable sst = new SharedStringTable();
				ChartBuildContext[] sheets = new ChartBuildContext[FSheets.Count];
				// Every sheet's cells are built before PrepareForWrite, so every string of every
				// sheet is already in sst when the table is prepared for writing and before any
				// sheet part is written.
				for (int i = 0; i < FSheets.Count; i++) sheets[i] = CreateCells(i + 1, sst, this);
				uint count;
				IEnumerator<KeyValuePair<SharedString, SharedString>> strings;
				SharedString[] keyOrder;
				// count is used later as the count attribute of sst, while sst.Count gives
				// uniqueCount; strings enumerates the entries written as si elements.
				sst.PrepareForWrite(false, out count, out strings, out keyOrder);
				for (int i = 0; i < FSheets.Count; i++)
				{
					string part = "/xl/worksheets/sheet" + Str(i + 1) + ".xml";
					pw.AddRelationship("/xl/workbook.xml", "worksheets/sheet" + Str(i + 1) + ".xml", SheetVisibility.Internal, RelWorksheet, "rId" + Str(i + 1));
					zw.CreatePart(part, MimeMain + "worksheet+xml");
					WriteSheetXml(zw, FSheets[i], sheets[i]);
					zw.ClosePart();
					// Drawings are written inside InSheet with the sheet's 1-based index. The
					// lambda runs inside that call, so it still sees the current i.
					InSheet(i + 1, () => WriteDrawings(zw, part, FSheets[i], i + 1));
				}
				pw.AddRelationship("/xl/workbook.xml", "styles.xml", SheetVisibility.Internal, RelStyles, "rId" + Str(FSheets.Count + 1));
				zw.CreatePart("/xl/styles.xml", MimeMain + "styles+xml");
				WriteStylesXml(zw);
				zw.ClosePart();
				// sharedStrings.xml and its relationship are left out entirely when no cell holds
				// a string.
				if (sst.Count > 0)
				{
					pw.AddRelationship("/xl/workbook.xml", "sharedStrings.xml", SheetVisibility.Internal, RelSharedStrings, "rId" + Str(FSheets.Count + 2));
					zw.CreatePart("/xl/sharedStrings.xml", MimeMain + "sharedStrings+xml");
					zw.WriteStartMainElement("sst", true);
					zw.WriteAttribute("count", count);
					zw.WriteAttribute("uniqueCount", sst.Count);
					// The enumerator is rewound before the si elements are written.
					strings.Reset();
					while (strings.MoveNext())
					{
						zw.WriteStartElement("si");
						RichTextWriter.WriteCellText(zw, this, strings.Current.Key.Data);
						zw.WriteEndElement();
					}
					zw.EndRoot();
					zw.ClosePart();
				}
				// Only core.xml is written; PropertyElements entries with a null namespace, which
				// belong to app.xml, are skipped in WritePropertiesXml.
				if (FProperties.Count > 0)
				{
					pw.AddRelationship("/", "docProps/core.xml", SheetVisibility.Internal, RelCoreProperties, "rId2");
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.CloseOutput = false;
					using (XmlWriter xw = XmlWriter.Create(pw.CreatePart("/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml").GetStream(), settings)) WritePropertiesXml(xw);
				}
			}
		}

		/// <summary>definedNames of workbook.xml; built-in names ("\x06" Print_Area...) as "_xlnm.Print_Area".</summary>
		private void WriteDefinedNamesXml(XmlWriter xw)
		{
			// The definedNames element is opened lazily on the first name, so a workbook with no
			// names writes no empty element.
			bool any = false;
			foreach (Tuple<string, int, string> n in GetDefinedNames())
			{
				if (!any) xw.WriteStartElement("definedNames");
				any = true;
				xw.WriteStartElement("definedName");
				xw.WriteAttributeString("name", TXlsNamedRange.ToBuiltInNameText(n.Item1));
				// Item2 is a 1-based sheet index, with 0 for a global name; localSheetId is
				// 0-based. A name local to sheet 2 is therefore written with localSheetId="1".
				if (n.Item2 > 0) xw.WriteAttributeString("localSheetId", Str(n.Item2 - 1));
				// Item3 is the formula text with its leading "=", which xlsx does not store;
				// OpenXlsx adds it back when reading.
				xw.WriteString(n.Item3.Substring(1));
				xw.WriteEndElement();
			}
			if (any) xw.WriteEndElement();
		}

		/// <summary>
		/// Formats an integer with the invariant culture, so ids and counts never pick up
		/// culture-specific digits or separators.
		/// </summary>
		private static string Str(int i)
		{
			return i.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>The rows and cells of a sheet as row and cell records, strings in the shared string table, for RowWriter and the .xls writer.</summary>
		private ChartBuildContext CreateCells(int sheetIndex, SharedStringTable sst, IFlexCelFontList fonts)
		{
			// sheetIndex is 1-based, as are the row keys of sheet.Rows and sheet.RowHeights; row
			// records use row - 1.
			TSheet sheet = FSheets[sheetIndex - 1];
			ChartBuildContext Result = new ChartBuildContext(InternalWorkbook(), null, sheetIndex);
			// Rows that have cells and rows that only have a custom height are merged in ascending
			// order, so a row with a height but no cells still gets a row record.
			SortedSet<int> rows = new SortedSet<int>(sheet.Rows.Keys);
			rows.UnionWith(sheet.RowHeights.Keys);
			foreach (int row in rows)
			{
				int h;
				// A row without an entry in RowHeights gets the default height and is not flagged
				// custom. A custom height of 0 sets one more flag, matching ReadRowHeights, which
				// stores 0 for a hidden row.
				bool custom = sheet.RowHeights.TryGetValue(row, out h);
				Result.Cells.AddRow(row - 1, new RowRecord(0, false, custom ? h : Result.GetDefaultRowHeight(), custom, false, custom && h == 0, 0, false, false, false));
				SortedDictionary<int, TCell> cells;
				if (!sheet.Rows.TryGetValue(row, out cells)) continue;
				foreach (KeyValuePair<int, TCell> c in cells)
					Result.Cells.SetCell(CreateCell(sheetIndex, row, c.Key, c.Value, sst, fonts), row - 1, null);
			}
			return Result;
		}

		/// <summary>
		/// Turns one TSheet cell into a cell record. Formulas are checked first, then dates,
		/// blanks, strings, booleans and errors, and anything else is converted to a double.
		/// </summary>
		private CellRecord CreateCell(int sheetIndex, int row, int col, TCell cell, SharedStringTable sst, IFlexCelFontList fonts)
		{
			object v = cell.Value;
			TFormula fmla = v as TFormula;
			if (fmla != null)
			{
				// The formula text is parsed in the context of this sheet, and the parsed tokens
				// go into a FormulaRecord at 0-based row and column.
				FormulaParser parser = new FormulaParser(this, sheetIndex, true, fmla.Text, true);
				if (!OptionsR1C1) parser.ResetState(); //a function not registered now is kept by its name, as EvaluateFormula reads it
				parser.Parse();
				FormulaRecord Result = new FormulaRecord(6, row - 1, col - 1, null, cell.XF, parser.GetResult(), null, null, 0, false, 0, false);
				// A cached DateTime result is stored as its OLE automation serial, using the
				// workbook's 1900 or 1904 base, like plain date cells below.
				Result.Value = fmla.Result is DateTime ? FlxDateTime.ToOADate((DateTime)fmla.Result, FDates1904) : fmla.Result;
				return Result;
			}
			// Dates are turned into serial numbers before the type checks, so they end up in the
			// numeric branch below.
			if (v is DateTime) v = FlxDateTime.ToOADate((DateTime)v, FDates1904);
			if (v == null) return new BlankCell(col - 1, cell.XF);
			// Plain and rich strings go into the shared string table through
			// SharedStringCell.Create, which also receives the font list.
			if (v is string || v is TRichString) return SharedStringCell.Create(col - 1, cell.XF, sst, fonts, v);
			if (v is bool) return new BoolErrCell(col - 1, cell.XF, (bool)v);
			if (v is TFlxFormulaErrorValue) return new BoolErrCell(col - 1, cell.XF, (TFlxFormulaErrorValue)v);
			// Any remaining value, such as int or decimal, is converted with the invariant
			// culture.
			double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
			// An RkCell is used when RkCell.IsEncodable accepts the number; otherwise a full
			// NumberCell is used.
			if (RkCell.IsEncodable(d)) return new RkCell(col - 1, cell.XF, d);
			return new NumberCell(col - 1, cell.XF, d);
		}

		/// <summary>
		/// Writes one worksheet part: cols, then sheetData with the rows built by CreateCells, then
		/// mergeCells and the drawing reference, in that order.
		/// </summary>
		private void WriteSheetXml(ZipPackageWriter zw, TSheet sheet, ChartBuildContext cells)
		{
			zw.WriteStartMainElement("worksheet", true);
			zw.WriteAttribute("xmlns", "r", null, RelNs);
			if (sheet.ColWidths.Count > 0)
			{
				zw.WriteStartElement("cols");
				// Each stored width gets its own col element with min equal to max, in ascending
				// column order.
				foreach (int col in new SortedSet<int>(sheet.ColWidths.Keys))
				{
					zw.WriteStartElement("col");
					zw.WriteAttribute("min", col);
					zw.WriteAttribute("max", col);
					// Widths are kept in 1/256 of a character. A stored 2560 is written as width
					// 10, and a stored 0 also sets hidden.
					zw.WriteAttribute("width", sheet.ColWidths[col] / 256.0);
					zw.WriteAttribute("hidden", sheet.ColWidths[col] == 0, false);
					zw.WriteAttribute("customWidth", true);
					zw.WriteEndElement();
				}
				zw.WriteEndElement();
			}
			zw.WriteStartElement("sheetData");
			SheetData data = new SheetData(this, cells);
			// RowWriter writes each row index of the SheetData built from the cell records and the
			// shared strings they hold.
			for (int row = 0; row < data.GetCells().get_Count(); row++) RowWriter.WriteRow(zw, cells, data, row, false);
			zw.WriteEndElement();
			if (sheet.MergedCells.Count > 0)
			{
				zw.WriteStartElement("mergeCells");
				foreach (TXlsCellRange m in sheet.MergedCells)
				{
					zw.WriteStartElement("mergeCell");
					// TSheet keeps merged ranges 1-based; the ref attribute takes them 0-based, so
					// A1:B2, stored as 1,1,2,2, is passed as 0,0,1,1.
					zw.WriteRangeAttribute("ref", new TXlsCellRange(m.Top - 1, m.Left - 1, m.Bottom - 1, m.Right - 1), false);
					zw.WriteEndElement();
				}
				zw.WriteEndElement();
			}
			WriteDrawingRef(zw, sheet);
			zw.EndRoot();
		}

		/// <summary>
		/// Builds the deduplicated fill, border, number format and font tables from FFormats, then
		/// writes styles.xml with one cellXfs entry per format, in the same order as FFormats. A
		/// cell's XF therefore keeps the index it had in FFormats.
		/// </summary>
		private void WriteStylesXml(ZipPackageWriter zw)
		{
			List<string> customFormats = new List<string>();
			List<TFlxFont> fonts = new List<TFlxFont>();
			// fills starts with the none and gray125 entries, and borders with an empty border, so
			// the first two fill ids and border id 0 are always these defaults.
			List<string> fills = new List<string>(new string[] { "<fill><patternFill patternType=\"none\"/></fill>", "<fill><patternFill patternType=\"gray125\"/></fill>" });
			List<string> borders = new List<string>(new string[] { BorderXml(new TFlxBorders()) });
			int[] numFmtIds = new int[FFormats.Count];
			int[] fontIds = new int[FFormats.Count];
			int[] fillIds = new int[FFormats.Count];
			int[] borderIds = new int[FFormats.Count];
			for (int i = 0; i < FFormats.Count; i++)
			{
				// Only solid patterns are written with colours; any other pattern maps to the
				// "none" fill at id 0.
				string fill = FFormats[i].FillPattern.Pattern == TFlxPatternStyle.Solid
					? "<fill><patternFill patternType=\"solid\">" + ColorXml("fgColor", FFormats[i].FillPattern.FgColor) + ColorXml("bgColor", FFormats[i].FillPattern.BgColor) + "</patternFill></fill>" : fills[0];
				// Fills and borders are compared as their XML text, so two formats that produce
				// the same markup share one id.
				if (!fills.Contains(fill)) fills.Add(fill);
				fillIds[i] = fills.IndexOf(fill);
				string border = BorderXml(FFormats[i].Borders);
				if (!borders.Contains(border)) borders.Add(border);
				borderIds[i] = borders.IndexOf(border);
				string fmt = FFormats[i].Format ?? string.Empty;
				// A format found in BuiltInNumFmts uses its position as numFmtId; a null or empty
				// format matches the "" at position 0.
				numFmtIds[i] = Array.IndexOf(BuiltInNumFmts, fmt);
				if (numFmtIds[i] < 0)
				{
					if (!customFormats.Contains(fmt)) customFormats.Add(fmt);
					// Formats not in the built-in table get ids from 164 up, in first-seen order:
					// the first custom format is 164 and the second is 165.
					numFmtIds[i] = 164 + customFormats.IndexOf(fmt);
				}
				// Fonts are deduplicated with TFlxFont.Equals, and fontIds[i] is the font's
				// position in the written fonts list.
				fontIds[i] = fonts.FindIndex(f => f.Equals(FFormats[i].Font));
				if (fontIds[i] < 0)
				{
					fonts.Add(FFormats[i].Font);
					fontIds[i] = fonts.Count - 1;
				}
			}

			zw.WriteStartMainElement("styleSheet", true);
			if (customFormats.Count > 0)
			{
				zw.WriteStartElement("numFmts");
				zw.WriteAttribute("count", Str(customFormats.Count));
				for (int i = 0; i < customFormats.Count; i++)
				{
					zw.WriteStartElement("numFmt");
					zw.WriteAttribute("numFmtId", Str(164 + i));
					zw.WriteAttribute("formatCode", customFormats[i]);
					zw.WriteEndElement();
				}
				zw.WriteEndElement();
			}
			zw.WriteStartElement("fonts");
			zw.WriteAttribute("count", Str(fonts.Count));
			foreach (TFlxFont f in fonts)
			{
				zw.WriteStartElement("font");
				FontWriter.WriteFont(zw, f, true);
				zw.WriteEndElement();
			}
			zw.WriteEndElement();
			// Fills, borders and a single default cellStyleXfs entry are written as raw XML,
			// because the fills and borders are already strings.
			zw.WriteRawXml("<fills count=\"" + Str(fills.Count) + "\">" + string.Concat(fills.ToArray()) + "</fills><borders count=\"" + Str(borders.Count) + "\">"
				+ string.Concat(borders.ToArray()) + "</borders><cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");
			zw.WriteStartElement("cellXfs");
			zw.WriteAttribute("count", Str(FFormats.Count));
			for (int i = 0; i < FFormats.Count; i++)
			{
				TFlxFormat fmt = FFormats[i];
				zw.WriteStartElement("xf");
				zw.WriteAttribute("numFmtId", Str(numFmtIds[i]));
				zw.WriteAttribute("fontId", Str(fontIds[i]));
				zw.WriteAttribute("fillId", Str(fillIds[i]));
				zw.WriteAttribute("borderId", Str(borderIds[i]));
				zw.WriteAttribute("xfId", "0");
				// The apply flags are set only for ids above 0, so a format that uses only the
				// default entries writes none of them.
				if (numFmtIds[i] > 0) zw.WriteAttribute("applyNumberFormat", "1");
				if (fontIds[i] > 0) zw.WriteAttribute("applyFont", "1");
				if (fillIds[i] > 0) zw.WriteAttribute("applyFill", "1");
				if (borderIds[i] > 0) zw.WriteAttribute("applyBorder", "1");
				// An alignment element is written only when something differs from general
				// horizontal alignment, bottom vertical alignment and no wrap.
				if (fmt.HAlignment != THFlxAlignment.general || fmt.VAlignment != TVFlxAlignment.bottom || fmt.WrapText)
				{
					zw.WriteAttribute("applyAlignment", "1");
					zw.WriteStartElement("alignment");
					if (fmt.HAlignment != THFlxAlignment.general) zw.WriteAttribute("horizontal", XmlName(fmt.HAlignment.ToString()));
					if (fmt.VAlignment != TVFlxAlignment.bottom) zw.WriteAttribute("vertical", XmlName(fmt.VAlignment.ToString()));
					if (fmt.WrapText) zw.WriteAttribute("wrapText", "1");
					zw.WriteEndElement();
				}
				zw.WriteEndElement();
			}
			zw.WriteEndElement();
			zw.WriteRawXml("<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>");
			zw.EndRoot();
		}

		/// <summary>
		/// Writes a colour element for RGB, theme or indexed colours, and an empty string for any
		/// other colour type, which leaves the attribute out.
		/// </summary>
		private static string ColorXml(string element, TExcelColor c)
		{
			// The alpha byte is always written as FF, followed by the low 24 bits as six hex
			// digits; 0x00FF00 becomes rgb="FF00FF00".
			if (c.ColorType == TColorType.RGB) return "<" + element + " rgb=\"FF" + (c.RGB & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture) + "\"/>";
			if (c.ColorType == TColorType.Theme) return "<" + element + " theme=\"" + Str((int)c.Theme) + "\"/>";
			// The written index is the colour's Index plus 7, so Index 1 is written as
			// indexed="8".
			if (c.ColorType == TColorType.Indexed) return "<" + element + " indexed=\"" + Str(c.Index + 7) + "\"/>";
			return string.Empty;
		}

		/// <summary>
		/// Writes all five sides in the fixed order left, right, top, bottom, diagonal. A side with
		/// no style becomes an empty element, and any other style is the lower-cased enum name with
		/// its colour.
		/// </summary>
		private static string BorderXml(TFlxBorders b)
		{
			StringBuilder Result = new StringBuilder("<border>");
			string[] names = { "left", "right", "top", "bottom", "diagonal" };
			TFlxOneBorder[] sides = { b.Left, b.Right, b.Top, b.Bottom, b.Diagonal };
			for (int i = 0; i < sides.Length; i++)
			{
				if (sides[i].Style == TFlxBorderStyle.None) Result.Append("<" + names[i] + "/>");
				else Result.Append("<" + names[i] + " style=\"" + sides[i].Style.ToString().ToLowerInvariant() + "\">" + ColorXml("color", sides[i].Color) + "</" + names[i] + ">");
			}
			return Result.Append("</border>").ToString();
		}

		/// <summary>"center_across_selection" -> "centerContinuous" and the like: the xlsx names of the alignment enums.</summary>
		private static string XmlName(string enumName)
		{
			// Any other enum name is written unchanged, so the alignment enum names must equal the
			// xlsx values. ReadStyles does the reverse mapping for centerContinuous.
			if (enumName == "center_across_selection") return "centerContinuous";
			return enumName;
		}


		/// <summary>
		/// Writes cp:coreProperties with one element for each PropertyElements entry that has a
		/// namespace and a non-null value in FProperties, in the table's order.
		/// </summary>
		private void WritePropertiesXml(XmlWriter xw)
		{
			xw.WriteStartElement("cp", "coreProperties", CorePropertiesNs);
			foreach (object[] p in PropertyElements)
			{
				object v;
				// Entries with a null namespace belong to app.xml and are never written here.
				if (p[1] == null || !FProperties.TryGetValue((TPropertyId)p[2], out v) || v == null) continue;
				xw.WriteStartElement((string)p[0], (string)p[1]);
				if (v is DateTime)
				{
					// Only dcterms elements (created, modified) get the xsi:type W3CDTF attribute;
					// lastPrinted, in the cp namespace, is written as a bare date.
					if ((string)p[1] == DcTermsNs)
					{
						xw.WriteAttributeString("xmlns", "dcterms", null, DcTermsNs);
						xw.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", "dcterms:W3CDTF");
					}
					// Dates are converted to UTC and written to the second with a Z suffix, such
					// as 2020-01-02T03:04:05Z.
					xw.WriteString(((DateTime)v).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
				}
				else xw.WriteString(Convert.ToString(v, CultureInfo.InvariantCulture));
				xw.WriteEndElement();
			}
			xw.WriteEndElement();
		}

		/// <summary>
		/// Reads the child elements of a core or extended properties root into FProperties.
		/// Elements are matched only by local name at depth 1, so the namespace is not checked and
		/// both parts share PropertyElements.
		/// </summary>
		private void ReadPropertiesXml(XmlReader xr)
		{
			xr.Read();
			while (!xr.EOF)
			{
				object[] p = xr.NodeType == XmlNodeType.Element && xr.Depth == 1 ? Array.Find(PropertyElements, e => (string)e[0] == xr.LocalName) : null;
				if (p == null) xr.Read();
				else
				{
					// ReadElementContentAsString moves past the element, so this branch does not
					// call Read again.
					string text = xr.ReadElementContentAsString();
					DateTime date;
					// Only the three date properties are parsed as dates, assuming UTC; text that
					// does not parse is stored as a string.
					if (((TPropertyId)p[2] == TPropertyId.CreateTimeDate || (TPropertyId)p[2] == TPropertyId.LastSavedTimeDate || (TPropertyId)p[2] == TPropertyId.LastPrinted)
						&& DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) FProperties[(TPropertyId)p[2]] = date;
					else FProperties[(TPropertyId)p[2]] = text;
				}
			}
		}

		#region Read
		/// <summary>
		/// Opens a package part for reading with whitespace skipped and DTDs refused; reading a DTD
		/// throws instead of being processed.
		/// </summary>
		private static XmlReader OpenXml(PackageReader pr, string part)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			settings.DtdProcessing = DtdProcessing.Prohibit;
			return XmlReader.Create(pr.GetPart(part).GetStream(), settings);
		}

		/// <summary>
		/// Replaces the current workbook with the package in aStream. The workbook part is found
		/// through the root officeDocument relationship, and a package without one throws
		/// ErrInvalidXlsxFile.
		/// </summary>
		private void OpenXlsx(Stream aStream)
		{
			using (PackageReader pr = new PackageReader(aStream))
			using (WorkbookReader rd = new WorkbookReader(aStream, false, this, null, ErrorActions, false))
			{
				string wbPart = pr.GetRootTargetOfType(RelNs + "/officeDocument");
				if (wbPart == null) FlxMessages.ThrowException(FlxErr.ErrInvalidXlsxFile);
				// The workbook is cleared before anything is read into it, so styles, sheets and
				// properties start empty.
				NewFile(0);
				// Styles and shared strings are read before any sheet, because ReadSheetXml
				// resolves cell formats and string indexes against them.
				foreach (TextRun r in pr.GetRelationshipsOfType(wbPart, RelStyles)) ReadStyles(rd, PackageUris.Combine(wbPart, r.FontName));
				SharedStringTable sst = new SharedStringTable();
				foreach (TextRun r in pr.GetRelationshipsOfType(wbPart, RelSharedStrings)) ReadSharedStrings(rd, PackageUris.Combine(wbPart, r.FontName), sst);

				List<string[]> definedNames = new List<string[]>();
				List<string> sheetParts = new List<string>();
				using (XmlReader xr = OpenXml(pr, wbPart))
				{
					while (xr.Read())
					{
						if (xr.NodeType != XmlNodeType.Element) continue;
						if (xr.LocalName == "workbookPr") FDates1904 = XmlBool(xr.GetAttribute("date1904"));
						if (xr.LocalName == "definedName")
						{
							// name[1] stays null for a global name. The value is read from the
							// node after the start tag, which holds the formula text.
							string[] name = { xr.GetAttribute("name"), xr.GetAttribute("localSheetId"), null };
							xr.Read();
							name[2] = xr.Value;
							definedNames.Add(name);
						}
						if (xr.LocalName != "sheet") continue;
						TSheet sheet = NewSheet(FSheets.Count + 1);
						sheet.Name = xr.GetAttribute("name");
						string state = xr.GetAttribute("state");
						sheet.Visible = state == "hidden" ? TXlsSheetVisible.Hidden : state == "veryHidden" ? TXlsSheetVisible.VeryHidden : TXlsSheetVisible.Visible;
						FSheets.Add(sheet);
						// Each sheet's part is found by resolving its r:id relationship relative
						// to workbook.xml, and sheetParts keeps the same order as FSheets.
						sheetParts.Add(PackageUris.Combine(wbPart, pr.GetRelationship(wbPart, xr.GetAttribute("id", RelNs)).FontName));
					}
				}
				// The first sheet becomes active when there is any; a package with no sheets
				// leaves 0.
				FActiveSheet = FSheets.Count > 0 ? 1 : 0;
				// Names are added after every sheet exists. localSheetId 1 becomes sheet index 2,
				// and a missing one becomes 0, meaning global.
				foreach (string[] n in definedNames)
				{
					bool builtIn;
					// "=" is added back because it is not stored in xlsx text; ConvertBuiltInName
					// maps built-in names.
					SetNamedRange(new TXlsNamedRange(TXlsNamedRange.ConvertBuiltInName(n[0], out builtIn), n[1] == null ? 0 : Convert.ToInt32(n[1], CultureInfo.InvariantCulture) + 1, 0, "=" + n[2]));
				}
				// In VirtualMode, cells go through a VirtualCellReader, and sheets it skips are
				// not read at all, including their drawings.
				VirtualCellReader virtualReader = VirtualMode ? new VirtualCellReader(this, new SheetHost(InternalWorkbook())) : null;
				if (virtualReader != null) virtualReader.StartReading();
				for (int i = 0; i < FSheets.Count; i++)
				{
					if (SkipVirtualSheet(virtualReader, i + 1)) continue;
					ReadSheetXml(rd, sheetParts[i], FSheets[i], sst, virtualReader);
					EndVirtualSheet(virtualReader, i + 1);
					ReadDrawings(pr, rd, sheetParts[i], FSheets[i]);
				}
				// Properties are cleared and refilled from core.xml and then app.xml; an id
				// present in both keeps the app.xml value. A missing part is skipped.
				FProperties.Clear();
				foreach (string relType in new string[] { RelCoreProperties, RelExtendedProperties })
				{
					string part = pr.GetRootTargetOfType(relType);
					if (part != null && pr.PartExists(part))
						using (XmlReader xr = OpenXml(pr, part)) ReadPropertiesXml(xr);
				}
			}
		}

		/// <summary>
		/// True only for "1" or "true"; null, "0", "false" and any other text give false.
		/// </summary>
		private static bool XmlBool(string v)
		{
			return v == "1" || v == "true";
		}

		/// <summary>The si of the shared strings part, each read by LabelData (rich text runs with their fonts).</summary>
		private void ReadSharedStrings(WorkbookReader rd, string part, SharedStringTable sst)
		{
			rd.Open(part, MainNs, true);
			while (rd.GetLocalName() != null)
			{
				if (rd.GetLocalName() == "si") sst.AddLabel(LabelData.Read(rd, this));
				else if (!rd.NextTag()) break;
			}
			rd.Close();
		}

		/// <summary>
		/// Reads styles.xml with one forward pass. section records the latest fonts, fills, borders
		/// or cellXfs container seen, so elements such as xf or font inside other containers are
		/// ignored. Fill, border and font ids are positions in the lists built here.
		/// </summary>
		private void ReadStyles(WorkbookReader rd, string part)
		{
			Dictionary<int, string> numFmts = new Dictionary<int, string>();
			List<TFlxFont> fonts = new List<TFlxFont>();
			List<TFlxFormat> formats = new List<TFlxFormat>();
			List<TFlxFillPattern> fills = new List<TFlxFillPattern>();
			List<TFlxBorders> borders = new List<TFlxBorders>();
			string section = null, side = null;
			TFlxFormat xf = null;
			rd.Open(part, MainNs, false);
			rd.NextTag();
			while (rd.GetLocalName() != null)
			{
				// End tags are skipped without calling NextTag.
				if (rd.IsEndTag(rd.GetStartTag())) continue;
				switch (rd.GetLocalName())
				{
					case "fonts": case "fills": case "borders": case "cellXfs": case "cellStyleXfs": case "dxfs":
						section = rd.GetLocalName();
						break;
					case "patternFill":
						if (section != "fills") break;
						TFlxFillPattern fill = TFlxFormat.CreateStandard2007().FillPattern;
						// A missing or "none" patternType gives no fill; every other pattern type
						// is read as solid.
						fill.Pattern = rd.GetAttribute("patternType") == "none" || rd.GetAttribute("patternType") == null ? TFlxPatternStyle.None : TFlxPatternStyle.Solid;
						fills.Add(fill);
						break;
					case "fgColor": case "bgColor":
						// Colours apply to the most recent fill; the modified pattern is stored
						// back into the list.
						if (section != "fills" || fills.Count == 0) break;
						TFlxFillPattern last = fills[fills.Count - 1];
						if (rd.GetLocalName() == "fgColor") last.FgColor = FontRecordReader.ReadColor(rd); else last.BgColor = FontRecordReader.ReadColor(rd);
						fills[fills.Count - 1] = last;
						break;
					case "border":
						if (section == "borders") borders.Add(new TFlxBorders());
						break;
					case "left": case "right": case "top": case "bottom": case "diagonal":
						if (section != "borders" || borders.Count == 0) break;
						side = rd.GetLocalName();
						string style = rd.GetAttribute("style");
						// Border styles are reduced to three: no style gives None, thin or hair
						// gives Thin, and any other style gives Medium. The colour starts
						// automatic until a color element follows.
						SetBorder(borders[borders.Count - 1], side, new TFlxOneBorder(style == null ? TFlxBorderStyle.None : style == "thin" || style == "hair" ? TFlxBorderStyle.Thin : TFlxBorderStyle.Medium, TExcelColor.Automatic));
						break;
					case "color":
						// side keeps the last side element seen, so a color element applies to
						// that side of the latest border.
						if (section != "borders" || borders.Count == 0 || side == null) break;
						TFlxOneBorder one = GetBorder(borders[borders.Count - 1], side);
						SetBorder(borders[borders.Count - 1], side, new TFlxOneBorder(one.Style, FontRecordReader.ReadColor(rd)));
						break;
					case "numFmt":
						// numFmt ids from the file are recorded wherever they appear; the xf case
						// checks them before the built-in table.
						numFmts[Convert.ToInt32(rd.GetAttribute("numFmtId"), CultureInfo.InvariantCulture)] = rd.GetAttribute("formatCode");
						break;
					case "font":
						if (section != "fonts") break;
						// Each font starts from a copy of the standard 2007 font with an automatic
						// colour, so attributes missing from the file keep those defaults.
						TFlxFont font = (TFlxFont)TFlxFormat.CreateStandard2007().Font.Clone();
						font.Color = TExcelColor.Automatic;
						FontRecordReader.ReadFont(rd, font);
						fonts.Add(font);
						// continue skips the NextTag at the end of the loop, so the loop resumes
						// at whatever tag ReadFont left the reader on.
						continue;
					case "xf":
						if (section != "cellXfs") break;
						xf = TFlxFormat.CreateStandard2007();
						// A missing numFmtId counts as 0. An id found in neither the file's
						// formats nor the built-in table keeps the standard format.
						int numFmtId = Convert.ToInt32(rd.GetAttribute("numFmtId") ?? "0", CultureInfo.InvariantCulture);
						string fmt;
						if (numFmts.TryGetValue(numFmtId, out fmt)) xf.Format = fmt;
						else if (numFmtId < BuiltInNumFmts.Length && BuiltInNumFmts[numFmtId] != null) xf.Format = BuiltInNumFmts[numFmtId];
						int fontId = Convert.ToInt32(rd.GetAttribute("fontId") ?? "0", CultureInfo.InvariantCulture);
						// Ids past the end of a list leave the standard value in place. Fonts and
						// borders are cloned, so formats that share an id do not share an
						// instance.
						if (fontId < fonts.Count) xf.Font = (TFlxFont)fonts[fontId].Clone();
						int fillId = Convert.ToInt32(rd.GetAttribute("fillId") ?? "0", CultureInfo.InvariantCulture);
						if (fillId < fills.Count) xf.FillPattern = fills[fillId];
						int borderId = Convert.ToInt32(rd.GetAttribute("borderId") ?? "0", CultureInfo.InvariantCulture);
						if (borderId < borders.Count) xf.Borders = (TFlxBorders)borders[borderId].Clone();
						formats.Add(xf);
						break;
					case "alignment":
						// An alignment applies to the most recent cellXfs xf. wrapText is always
						// reset, so a missing attribute means no wrap.
						if (section != "cellXfs" || xf == null) break;
						string h = rd.GetAttribute("horizontal");
						if (h != null) xf.HAlignment = h == "centerContinuous" ? THFlxAlignment.center_across_selection : (THFlxAlignment)Enum.Parse(typeof(THFlxAlignment), h);
						string v = rd.GetAttribute("vertical");
						if (v != null) xf.VAlignment = (TVFlxAlignment)Enum.Parse(typeof(TVFlxAlignment), v);
						xf.WrapText = XmlBool(rd.GetAttribute("wrapText"));
						break;
				}
				rd.NextTag();
			}
			rd.Close();
			// A styles part with no cellXfs leaves the existing formats in place.
			if (formats.Count == 0) return;
			FFormats = formats;
			FFonts.Clear();
			// The font list is rebuilt from the formats' fonts, one AddFont call per format, in
			// format order.
			foreach (TFlxFormat f in formats) AddFont(f.Font);
		}

		/// <summary>
		/// Maps an xlsx side name to a border side; any name other than left, right, top or bottom
		/// gives the diagonal.
		/// </summary>
		private static TFlxOneBorder GetBorder(TFlxBorders b, string side)
		{
			switch (side)
			{
				case "left": return b.Left;
				case "right": return b.Right;
				case "top": return b.Top;
				case "bottom": return b.Bottom;
				default: return b.Diagonal;
			}
		}

		/// <summary>
		/// Same mapping as GetBorder; any unknown side name writes the diagonal.
		/// </summary>
		private static void SetBorder(TFlxBorders b, string side, TFlxOneBorder value)
		{
			switch (side)
			{
				case "left": b.Left = value; break;
				case "right": b.Right = value; break;
				case "top": b.Top = value; break;
				case "bottom": b.Bottom = value; break;
				default: b.Diagonal = value; break;
			}
		}

		/// <summary>The rows and cells of the sheet part go through RowReader into the cell records of a sheet, then into the sheet.</summary>
		private void ReadSheetXml(WorkbookReader rd, string part, TSheet sheet, SharedStringTable sst, VirtualCellReader virtualReader)
		{
			// sheetIndex is 1-based, and cells collects the sheet's cell records before they are
			// copied into TSheet.
			int sheetIndex = FSheets.IndexOf(sheet) + 1;
			ChartBuildContext cells = new ChartBuildContext(InternalWorkbook(), null, sheetIndex);
			Dictionary<int, SharedFormula> sharedFormulas = new Dictionary<int, SharedFormula>();
			int row = -1;
			bool anyNonContiguousCell = false;
			rd.Open(part, MainNs, false);
			rd.NextTag();
			// Reading stops early once a virtual reader asks to skip the rest of the sheet.
			while (rd.GetLocalName() != null && (virtualReader == null || !virtualReader.get_ShouldSkipSheet()))
			{
				switch (rd.GetLocalName())
				{
					case "row":
						// RowReader reads the whole row, including its cells, and moves the reader
						// on, so continue skips NextTag. row and anyNonContiguousCell carry state
						// from row to row.
						RowReader.ReadRow(this, sst, virtualReader, rd, cells, sheetIndex, ref row, sharedFormulas, ref anyNonContiguousCell, FDates1904);
						continue;
					case "col":
						double width = rd.GetAttributeAsDouble("width", -1);
						bool hidden = rd.GetAttributeAsBool("hidden", false);
						// A col is skipped when it has no width, or when it is neither custom
						// width nor hidden, so default-width columns are not stored.
						if (width < 0 || !rd.GetAttributeAsBool("customWidth", false) && !hidden) break;
						// Widths go to 1/256 of a character: width 10 becomes 2560, and a hidden
						// column is stored as 0 whatever its width.
						int w = hidden ? 0 : (int)Math.Round(width * 256);
						int max = rd.GetAttributeAsInt("max", 0);
						// The range min to max is filled one column at a time, with max capped at
						// Max_Columns + 1.
						for (int c = rd.GetAttributeAsInt("min", 0); c <= Math.Min(max, FlxConsts.Max_Columns + 1); c++) sheet.ColWidths[c] = w;
						break;
					case "mergeCell":
						TXlsCellRange m = rd.GetAttributeRange("ref", false);
						// The range from ref is 0-based; TSheet keeps it 1-based, so A1:B2 is
						// stored as 1,1,2,2.
						sheet.MergedCells.Add(new TXlsCellRange(m.Top + 1, m.Left + 1, m.Bottom + 1, m.Right + 1));
						break;
				}
				if (!rd.NextTag()) break;
			}
			rd.Close();

			ChartFormatting access = new ChartFormatting(this, cells);
			ReadRowHeights(sheet, cells);
			// Copies each record's value into the sheet at 1-based row and column, with the
			// record's XF.
			for (int r = 0; r < cells.Cells.Count; r++)
			{
				CellRow<CellRecord> rowCells = cells.Cells[r];
				for (int c = 0; c < rowCells.Count; c++)
				{
					CellRecord cell = rowCells[c];
					object value = cell.GetValue(access);
					value = OwnFonts(value);
					FormulaRecord f = cell as FormulaRecord;
					ulong arrayKey;
					// Formula records with no shared formula key become a TFormula holding "="
					// plus the formula text and the cached value; other records keep the value
					// from GetValue.
					if (f != null && !f.TryGetSharedFormulaKey(out arrayKey)) value = new TFormula("=" + FormulaConverter.ToFormulaString(f.Formula, r, cell.Column, access, access.GetGlobals(), FlxConsts.Max_FormulaStringConstant, false), f.Value);
					SetCellValue(sheetIndex, r + 1, cell.Column + 1, value, cell.XF);
				}
			}
		}

		/// <summary>The row heights of the sheet's row records (.xls and .xlsx): 0 for a hidden row, the height of one with its own height.</summary>
		private static void ReadRowHeights(TSheet sheet, ChartBuildContext cells)
		{
			// Rows are visited by 0-based index and stored 1-based; indexes with no row record are
			// skipped.
			CellStore.RowList rows = cells.Cells.Rows();
			for (int r = 0; r < rows.Count; r++)
			{
				if (!rows.HasRow(r)) continue;
				// A hidden row is stored as height 0; a row with auto height and not hidden is not
				// stored at all.
				if (rows[r].IsHidden()) sheet.RowHeights[r + 1] = 0;
				else if (!rows[r].HasAutoHeight()) sheet.RowHeights[r + 1] = rows[r].get_Height();
			}
		}
		#endregion
	}
}
