/*
 * Format tags pick a format by name while the template is filled. FormatSettings evaluates the
 * name value and looks it up in the format dictionary. FormatCellTag puts the resulting entry on
 * the evaluation context. FormatRangeTag also evaluates a range text and sets the format on each
 * cell of that range, shifted by the offsets of the cell being filled.
 */
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
	/// <summary>The formats a format tag may use, and the values that name the format (and the range it applies to).</summary>
	internal class FormatSettings
	{
		internal FormatDictionary Formats;
		internal TOneCellValue Range;
		internal TOneCellValue Format;

		internal FormatSettings(FormatDictionary formats, TOneCellValue range, TOneCellValue format)
		{
			Formats = formats;
			Range = range;
			Format = format;
		}

		internal FormatEntry GetEntry(int row, int col, int rowOffset, int colOffset)
		{
			// The name is evaluated into a fresh context of its own, so nothing is read from or
			// left on the caller's context.
			EvaluationContext name = new EvaluationContext();
			Format.Evaluate(row, col, rowOffset, colOffset, name);
			return Formats.GetValue(ValueConverter.ToString(name.Value));
		}
	}

	/// <summary>&lt;#format cell(name)&gt;: the cell gets the named format.</summary>
	internal class FormatCellTag : CellValueBase
	{
		private readonly FormatSettings settings;

		private FormatCellTag(string tag, TOneCellValue next, FormatSettings formatSettings)
			: base(tag, TValueType.FormatCell, -1)
		{
			settings = formatSettings;
		}

		internal static FormatCellTag Create(string tag, TOneCellValue next, FormatSettings formatSettings)
		{
			return new FormatCellTag(tag, next, formatSettings);
		}

		protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
		{
			// This only records the entry on the context; nothing here writes to the workbook.
			context.CellFormat = settings.GetEntry(row, col, rowOffset, colOffset);
		}
	}

	/// <summary>&lt;#format range(range;name)&gt;: the cells of the range get the named format.</summary>
	internal class FormatRangeTag : CellValueBase
	{
		private readonly FormatSettings settings;

		internal FormatRangeTag(string tag, TOneCellValue next, FormatSettings formatSettings)
			: base(tag, TValueType.FormatRange, -1)
		{
			settings = formatSettings;
		}

		protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
		{
			FormatEntry entry = settings.GetEntry(row, col, rowOffset, colOffset);
			EvaluationContext rangeText = new EvaluationContext();
			settings.Range.Evaluate(row, col, rowOffset, colOffset, rangeText);
			// The range text is split at the formula range separator, and its first and last parts
			// become the corners. A text naming one cell gives a one-cell range, because both
			// corners come from the same part.
			string[] parts = ValueConverter.ToString(rangeText.Value).Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
			TCellAddress first = new TCellAddress(parts[0]);
			TCellAddress last = new TCellAddress(parts[parts.Length - 1]);
			// The range is evaluated and parsed even when the entry is disabled or there is no
			// workbook; only the write is skipped.
			if (entry.Enabled && context.Workbook != null)
			{
				context.Workbook.SetCellFormat(first.Row + rowOffset, first.Col + colOffset, last.Row + rowOffset, last.Col + colOffset, entry.FormatIndex);
			}
		}
	}
}

namespace FlexCel.Report
{
	/// <summary>Names of tag parameters, as error messages show them.</summary>
	internal enum FlxParam
	{
		IgnoreCase
	}
}
