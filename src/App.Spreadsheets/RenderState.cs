namespace App.Spreadsheets
{
	internal enum RenderPhase
	{
		Normal,
		Shadow,
		Hidden
	}

	/// <summary>
	/// The pass a shape is drawn in (its shadow first, then the shape) and which shadow copy it is.
	/// </summary>
	internal class RenderState
	{
		internal RenderPhase Mode;
		internal int Where;

		internal RenderState(RenderPhase mode, int where)
		{
			Mode = mode;
			Where = where;
		}
	}

	internal enum ShadowType
	{
		Offset = 0,
		Double = 1,
		Rich = 2,
		Shape = 3,
		Drawing = 4,
		EmbossOrEngrave = 5
	}

	internal enum TClippingStyle
	{
		None,
		Exclude,
		Include
	}

	[System.Flags]
	internal enum THidePrintObjects
	{
		None = 0,
		Images = 1,
		Hyperlynks = 2
	}
}
