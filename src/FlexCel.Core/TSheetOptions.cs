using System;

namespace FlexCel.Core
{
	/// <summary>
	/// How a sheet is shown: the option bits of its WINDOW2 record.
	/// </summary>
	[Flags]
	public enum TSheetOptions
	{
		None = 0,
		ShowFormulaText = 0x1,
		ShowGridLines = 0x2,
		ShowRowAndColumnHeaders = 0x4,
		ZeroValues = 0x10,
		AutomaticGridLineColors = 0x20,
		RightToLeft = 0x40,
		OutlineSymbols = 0x80,
		PageBreakView = 0x800
	}
}
