using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Records left out when a workbook is written.
	/// </summary>
	[Flags]
	public enum TExcludedRecords
	{
		None = 0,
		CellSelection = 0x1,
		SheetSelected = 0x2,
		WriteAccess = 0x4
	}
}
