namespace App.Spreadsheets
{
	/// <summary>
	/// The side of a data label that stands at its point.
	/// </summary>
	internal enum LabelHorizontalAnchor
	{
		DA_LEFT,
		DA_CENTER,
		DA_RIGHT
	}
}
