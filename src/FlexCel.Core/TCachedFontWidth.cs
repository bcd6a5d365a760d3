namespace FlexCel.Core
{
	/// <summary>
	/// The measured width of the default font, kept by the workbook so column widths are not measured again.
	/// </summary>
	internal class TCachedFontWidth
	{
	}
}
