using System;

namespace FlexCel.Core
{
	/// <summary>
	/// How the workbook window is shown: the option bits of the WINDOW1 record.
	/// </summary>
	[Flags]
	public enum TSheetWindowOptions
	{
		None = 0,
		HideWindow = 0x1,
		MinimizeWindow = 0x2,
		ShowHorizontalScrollBar = 0x8,
		ShowVerticalScrollBar = 0x10,
		ShowSheetTabBar = 0x20
	}
}
