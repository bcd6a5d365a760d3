using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Report;

namespace App.Reporting.Values
{
	/// <summary>
	/// What the evaluation of a template cell gives: its value, and what the tags of the cell ask the report to do
	/// (delete rows, include templates, fit images, autofit).
	/// </summary>
	internal class EvaluationContext
	{
		internal object Value;
		internal TValueType ResultType;
		internal TValueType ValueType;
		internal int FormatIndex = -1;
		internal int ColumnOffset;
		internal CellContext Context;
		internal ExcelFile Workbook;
		internal bool IsCDATAResult;
		internal ZoomKind HtmlType;
		internal int ImageFontIndex = -1;
		internal FormatEntry ImageCaptionCachedValue;
		internal FormatEntry ImageStartCachedValue;
		internal int ValueColumnCount;
		internal int FullDataSetColumns;
		internal List<IncludeRegion> IncludeRegions;
		internal List<DeleteRegion> DeleteRanges;
		internal int AutoPageBreaksPercent = -1;
		internal int AutoPageBreaksPageScale = -1;
		internal SizeOptions ImageSizing;
		internal object[] ImageSize;
		internal object[] ImagePosition;
		internal FormatEntry CellFormat;
		internal bool DeleteImage;
		internal AutofitSettings AutofitSettings;

		internal EvaluationContext()
		{
		}

		internal EvaluationContext(ExcelFile workbook)
		{
			Workbook = workbook;
		}

		internal EvaluationContext(CellContext context)
		{
			Context = context;
		}

		/// <summary>
		/// Resets only the value, the format and the column counts. Regions, image, page-break and
		/// autofit settings carry over to the next use.
		/// </summary>
		internal void Clear()
		{
			Value = null;
			FormatIndex = -1;
			ValueColumnCount = 0;
			FullDataSetColumns = 0;
		}

		/// <summary>
		/// RecordOffset, DefaultSheet and the Current properties are other names for the same
		/// fields.
		/// </summary>
		internal int RecordOffset { get { return ColumnOffset; } }
		internal ExcelFile DefaultSheet { get { return Workbook; } }

		internal object CurrentValue { get { return Value; } set { Value = value; } }
		internal int CurrentColumnOffset { get { return ColumnOffset; } set { ColumnOffset = value; } }
		internal CellContext CurrentContext { get { return Context; } set { Context = value; } }
		internal ExcelFile CurrentWorkbook { get { return Workbook; } set { Workbook = value; } }
	}

	/// <summary>
	/// The results of the conditions evaluated for a cell, by condition text.
	/// </summary>
	internal class CellContext
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		internal void Add(string key, object value)
		{
			// A repeated key overwrites the earlier result.
			values[key] = value;
		}
	}

	internal interface IPosition
	{
		int Top { get; }
		int Left { get; }
	}

	/// <summary>Which sections move with a section: none, those below it, or all of its children.</summary>
	internal enum SelectionKind
	{
		/// <summary>
		/// In ReportSection.MoveFirst and MoveNext, every child is repositioned at each level
		/// below.
		/// </summary>
		All,
		/// <summary>
		/// Only the section's own cursor moves.
		/// </summary>
		Down,
		/// <summary>
		/// Direct children are repositioned, and they pass Down to their own children.
		/// </summary>
		Left
	}

	/// <summary>How an html tag renders its text: in the cell line, or as a block that fits the used range.</summary>
	internal enum ZoomKind
	{
		Inline,
		Block
	}

	/// <summary>How an image is fitted in its cell.</summary>
	internal class SizeOptions
	{
		internal PageOrder RowFit;
		internal PageOrder ColFit;
		internal TOneCellValue Width;
		internal TOneCellValue Height;

		internal SizeOptions(PageOrder rowFit, PageOrder colFit, TOneCellValue width, TOneCellValue height)
		{
			RowFit = rowFit;
			ColFit = colFit;
			Width = width;
			Height = height;
		}
	}

	/// <summary>The autofit the report does at the end of a sheet.</summary>
	internal class AutofitSettings
	{
		internal GridKind Kind;
		internal bool KeepAutofit;
		internal float Adjustment = 1f;
		internal int AdjustmentFixed;
		internal TAutofitMerged MergedMode;
	}

	/// <summary>A template included at a cell.</summary>
	internal class IncludeRegion
	{
		internal IncludedTemplate Template;
		internal int Row;
		internal int Col;
		internal bool CopyRows;
		internal bool CopyColumns;

		internal IncludeRegion(IncludedTemplate template, int row, int col, bool copyRows, bool copyColumns)
		{
			Template = template;
			Row = row;
			Col = col;
			CopyRows = copyRows;
			CopyColumns = copyColumns;
		}
	}

	/// <summary>Cells a section keeps evaluated between records.</summary>
	internal class CellCache : System.IDisposable
	{
		public void Dispose()
		{
		}
	}

	/// <summary>Cells a delete tag removes once the sheet is filled.</summary>
	internal abstract class DeleteRegion
	{
		internal abstract void Delete(ExcelFile workbook);

		/// <summary>Row or column deleted; the report deletes the last ones first.</summary>
		internal virtual int Position { get { return 0; } }
	}

	internal class RowDeleteAction : DeleteRegion
	{
		internal int Row;
		internal int Left;
		internal int Width;

		/// <summary>
		/// The third argument is the last column and is kept in Width. Delete caps it at one past
		/// the sheet's column limit.
		/// </summary>
		internal RowDeleteAction(int row, int left, int right)
		{
			Row = row;
			Left = left;
			Width = right;
		}

		internal override int Position { get { return Row; } }

		internal override void Delete(ExcelFile workbook)
		{
			workbook.DeleteRange(new TXlsCellRange(Row, Left, Row, System.Math.Min(Width, FlxConsts.Max_Columns + 1)), TFlxInsertMode.ShiftRangeDown);
		}
	}

	internal class ColumnDeleteAction : DeleteRegion
	{
		internal int Col;
		internal int Top;
		internal int Height;

		/// <summary>
		/// The third argument is the last row and is kept in Height. Delete caps it at one past the
		/// row limit.
		/// </summary>
		internal ColumnDeleteAction(int col, int top, int bottom)
		{
			Col = col;
			Top = top;
			Height = bottom;
		}

		internal override int Position { get { return Col; } }

		internal override void Delete(ExcelFile workbook)
		{
			workbook.DeleteRange(new TXlsCellRange(Top, Col, System.Math.Min(Height, FlxConsts.Max_Rows + 1), Col), TFlxInsertMode.ShiftRangeRight);
		}
	}

	internal class RangeDeleteAction : DeleteRegion
	{
		private readonly TOneCellValue rangeValue;
		private readonly WindowOption kind;

		internal RangeDeleteAction(TOneCellValue range, WindowOption rangeKind)
		{
			rangeValue = range;
			kind = rangeKind;
		}

		internal override void Delete(ExcelFile workbook)
		{
			// The range comes from the tag value, evaluated at row and column 0. A name is looked
			// up for the active sheet, then with sheet 0. Failing both, the text is read as an
			// address such as "B2:D4", and a single address like "C5" gives C5:C5.
			EvaluationContext result = new EvaluationContext(workbook);
			rangeValue.Evaluate(0, 0, 0, 0, result);
			string rangeText = Support.ValueConverter.ToString(result.Value);
			TXlsNamedRange name = workbook.GetNamedRange(rangeText, -1, workbook.ActiveSheet);
			if (name == null) name = workbook.GetNamedRange(rangeText, -1, 0);
			TXlsCellRange range = name;
			if (range == null)
			{
				string[] parts = rangeText.Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
				TCellAddress first = new TCellAddress(parts[0]);
				TCellAddress last = new TCellAddress(parts[parts.Length - 1]);
				range = new TXlsCellRange(first.Row, first.Col, last.Row, last.Col);
			}
			// RowExpanded widens the range to whole rows and ColumnExpanded to whole columns.
			// Other kinds keep the range as found.
			switch (kind)
			{
				case WindowOption.RowExpanded:
					range = new TXlsCellRange(range.Top, 1, range.Bottom, FlxConsts.Max_Columns + 1);
					break;
				case WindowOption.ColumnExpanded:
					range = new TXlsCellRange(1, range.Left, FlxConsts.Max_Rows + 1, range.Right);
					break;
			}
			// Column kinds delete with ShiftRangeRight, and every other kind with ShiftRangeDown.
			bool left = kind == WindowOption.ColumnExpanded || kind == WindowOption.ColumnRangeExpanded;
			workbook.DeleteRange(range, left ? TFlxInsertMode.ShiftRangeRight : TFlxInsertMode.ShiftRangeDown);
		}
	}
}
