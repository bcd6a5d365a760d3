namespace FlexCel.Core
{
	/// <summary>
	/// The kind of a sheet: a worksheet or a chart sheet.
	/// </summary>
	public enum TSheetType
	{
		Worksheet = 0,
		Chart = 1
	}
}
