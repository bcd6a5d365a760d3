using System;
using FlexCel.Core;

/// <summary>
/// The address of a cell a formula points to: the workbook, the external book name (null for the own book), the sheet, row and column (1-based).
/// Two of them, first and last corner, make a range.
/// </summary>
internal class CellReference
{
	internal ExcelFile Workbook;
	internal string WorkbookName;
	internal int Sheet;
	internal int Row;
	internal int Col;

	internal CellReference(ExcelFile workbook, int sheet, int row, int col)
		: this(workbook, null, sheet, row, col)
	{
	}

	internal CellReference(ExcelFile workbook, string workbookName, int sheet, int row, int col)
	{
		Workbook = workbook;
		WorkbookName = workbookName;
		Sheet = sheet;
		Row = row;
		Col = col;
	}

	/// <summary>
	/// These aliases read the same fields, so assigning Workbook, WorkbookName, Sheet, Row or Col
	/// changes every matching alias.
	/// </summary>
	internal ExcelFile Xls { get { return Workbook; } }
	internal ExcelFile File { get { return Workbook; } }
	internal ExcelFile DataSource { get { return Workbook; } }
	internal string BookName { get { return WorkbookName; } }
	internal int SheetIndex { get { return Sheet; } }
	internal int Column { get { return Col; } }
	internal int Sheet1 { get { return Sheet; } }
	internal int Row1 { get { return Row; } }
	internal int Col1 { get { return Col; } }
}
