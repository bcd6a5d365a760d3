namespace FlexCel.Core
{
	/// <summary>
	/// A pane of a split or frozen window, numbered as the PANE and SELECTION records store it.
	/// </summary>
	public enum TPanePosition
	{
		LowerRight = 0,
		UpperRight = 1,
		LowerLeft = 2,
		UpperLeft = 3
	}
}
