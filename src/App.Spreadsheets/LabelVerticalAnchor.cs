namespace App.Spreadsheets
{
	/// <summary>
	/// The edge of a data label that stands at its point.
	/// </summary>
	internal enum LabelVerticalAnchor
	{
		DA_TOP,
		DA_MIDDLE,
		DA_BOTTOM
	}
}
