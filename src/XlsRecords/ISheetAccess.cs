using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// What a cell reads its value and formulas against: the workbook of the sheet and its records.
	/// </summary>
	internal interface ISheetAccess
	{
		ExcelFile Workbook { get; }
		WorkbookModel GetGlobals();
	}
}
