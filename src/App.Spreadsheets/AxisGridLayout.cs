namespace App.Spreadsheets
{
	/// <summary>
	/// The layout of the grid lines of an axis (AxisSettings keeps one for each of its levels).
	/// </summary>
	internal class AxisGridLayout
	{
	}
}
