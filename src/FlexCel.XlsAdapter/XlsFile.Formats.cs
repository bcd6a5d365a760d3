/*
 * Keeps the workbook's cell formats, fonts and named styles. Format and font indexes are positions
 * in these lists, and AddFormat and AddFont reuse an equal entry before appending one. Getters
 * return clones, so a caller can't change what is stored. ResetFormats rebuilds the lists so that
 * format 0, font 0 and the "Normal" style all come from the standard format. FormatsModel copies
 * the lists into a WorkbookModel at the same indexes.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using XlsRecords;

namespace FlexCel.XlsAdapter
{
	public partial class XlsFile
	{
		private List<TFlxFormat> FFormats = NewFormatList();
		private List<TFlxFont> FFonts = new List<TFlxFont>();
		/// <summary>
		/// Style names are matched ignoring case, so "normal" finds "Normal".
		/// </summary>
		private Dictionary<string, TFlxFormat> FStyles = new Dictionary<string, TFlxFormat>(StringComparer.InvariantCultureIgnoreCase);

		private static List<TFlxFormat> NewFormatList()
		{
			List<TFlxFormat> Result = new List<TFlxFormat>();
			Result.Add(TFlxFormat.CreateStandard2007());
			return Result;
		}

		partial void ResetFormats()
		{
			FFormats = NewFormatList();
			FFonts.Clear();
			// Font 0 is a copy of the font of format 0.
			FFonts.Add((TFlxFont)FFormats[0].Font.Clone());
			FStyles.Clear();
			TFlxFormat normal = (TFlxFormat)FFormats[0].Clone();
			normal.IsStyle = true;
			FStyles.Add("Normal", normal);
		}

		public override TFlxFormat GetFormat(int XF)
		{
			// Valid XF indexes run from 0 to FormatCount - 1.
			if (XF < 0 || XF >= FFormats.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, XF);
			return (TFlxFormat)FFormats[XF].Clone();
		}

		public override int AddFormat(TFlxFormat format)
		{
			// A linear search. An equal format returns the index of the first match and nothing is
			// stored.
			for (int i = 0; i < FFormats.Count; i++)
			{
				if (SameFormat(FFormats[i], format)) return i;
			}
			FFormats.Add((TFlxFormat)format.Clone());
			// The font of a new format is registered as well, and is also deduplicated.
			AddFont(format.Font);
			return FFormats.Count - 1;
		}

		private static bool SameFormat(TFlxFormat a, TFlxFormat b)
		{
			// Only these fields decide whether two formats are equal; any field not listed is
			// ignored.
			return a.Font.Equals(b.Font) && a.Borders.Equals(b.Borders) && a.FillPattern.Equals(b.FillPattern)
				&& a.Format == b.Format && a.HAlignment == b.HAlignment && a.VAlignment == b.VAlignment
				&& a.Locked == b.Locked && a.Hidden == b.Hidden && a.WrapText == b.WrapText && a.ShrinkToFit == b.ShrinkToFit
				&& a.Rotation == b.Rotation && a.Indent == b.Indent && a.IsStyle == b.IsStyle && a.ParentStyle == b.ParentStyle
				&& a.Lotus123Prefix == b.Lotus123Prefix;
		}

		public override int FormatCount { get { return FFormats.Count; } }

		public override int GetCellVisibleFormat(int sheet, int row, int col)
		{
			int XF = -1;
			GetCellValueAndXF(sheet, row, col, ref XF);
			// XF starts at -1, so a cell whose XF is left negative reports DefaultFormatId.
			return XF < 0 ? DefaultFormatId : XF;
		}

		/// <summary>
		/// The format with the rules of the conditional formats (read from an .xls) that the cell meets applied, or null for a cell
		/// that no conditional format covers.
		/// </summary>
		public override TFlxFormat ConditionallyModifyFormat(TFlxFormat format, int row, int col)
		{
			// row and col are 1 based, while the rule spans use 0 based rows and columns.
			RuleSpan[] rules = Active.ConditionalFormats == null ? null : Active.ConditionalFormats.GetRowRules(row - 1);
			if (rules == null) return null;
			TFlxFormat Result = null;
			foreach (RuleSpan rule in rules)
			{
				if (col - 1 < rule.FirstColumn || col - 1 > rule.LastColumn) continue;
				// The format is cloned once, at the first rule that covers the column. Each later
				// rule then changes the same clone, in array order.
				if (Result == null) Result = (TFlxFormat)format.Clone();
				rule.Format.ConditionallyModifyFormat(Result, this, FActiveSheet, row - 1, col - 1);
			}
			return Result;
		}

		public override void SetStyle(string name, TFlxFormat format)
		{
			TFlxFormat style = (TFlxFormat)format.Clone();
			style.IsStyle = true;
			// The parent is cleared, and an existing style with the same name is replaced.
			style.ParentStyle = null;
			FStyles[name] = style;
		}

		public override TFlxFormat GetStyle(string name, bool convertToCellFormat)
		{
			TFlxFormat style;
			if (!FStyles.TryGetValue(name, out style)) FlxMessages.ThrowException(FlxErr.ErrFormatNotDefined, name);
			TFlxFormat Result = (TFlxFormat)style.Clone();
			if (convertToCellFormat)
			{
				Result.IsStyle = false;
				// As a cell format, the result points to its style by name.
				Result.ParentStyle = name;
			}
			return Result;
		}

		public override TFlxFont GetFont(int fontIndex)
		{
			if (fontIndex < 0 || fontIndex >= FFonts.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, fontIndex);
			return (TFlxFont)FFonts[fontIndex].Clone();
		}

		public override int AddFont(TFlxFont font)
		{
			for (int i = 0; i < FFonts.Count; i++)
			{
				if (FFonts[i].Equals(font)) return i;
			}
			FFonts.Add((TFlxFont)font.Clone());
			return FFonts.Count - 1;
		}

		/// <summary>A rich string read from a file with its runs pointing at this file's fonts; one without runs as plain text.</summary>
		private object OwnFonts(object value)
		{
			TRichString rs = value as TRichString;
			// A value that is not a rich string comes back unchanged, and a rich string with no
			// runs becomes its text.
			if (rs == null || rs.RTFRunCount == 0) return rs == null ? value : rs.ToString();
			TRTFRun[] runs = (TRTFRun[])rs.GetRuns().Clone();
			// Each run's font index refers to the source string's fonts; it is replaced by the
			// index of the same font in this file, which adds the font if it is new.
			for (int i = 0; i < runs.Length; i++) runs[i].FontIndex = AddFont(rs.GetFont(runs[i].FontIndex));
			return new TRichString(rs.Value, runs, this);
		}

		/// <summary>The cell formats as the XF records (with their fonts) of a workbook model, at the same indexes.</summary>
		internal WorkbookModel FormatsModel()
		{
			WorkbookModel Result = new WorkbookModel(this);
			Result.EnsureDefaultSections();
			for (int i = 0; i < FFormats.Count; i++)
			{
				XfRecord xf = new XfRecord(FFormats[i], false, Result, false);
				// The default sections may already hold XFs. Those at index i are replaced so that
				// XF i matches FFormats[i].
				if (i < Result.CellFormats().Count) Result.CellFormats()[i] = xf; else Result.CellFormats().Add(xf);
			}
			foreach (TFlxFont font in FFonts) Result.GetFonts().AddFont(font);
			return Result;
		}

		public override int FontCount { get { return FFonts.Count; } }
	}
}
