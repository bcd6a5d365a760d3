using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A sheet as the xlsx writer sees it: its cells and rows.
	/// </summary>
	internal class SheetData
	{
		private readonly ChartFormatting cells;

		internal SheetData(ExcelFile aWorkbook, ChartBuildContext aSheet)
		{
			cells = new ChartFormatting(aWorkbook, aSheet);
		}

		internal ChartFormatting GetCells()
		{
			return cells;
		}
	}
}
