namespace FlexCel.Core
{
	/// <summary>Underline of a text run in a drawing (DrawingML ST_TextUnderlineType).</summary>
	public enum TDrawingUnderlineStyle
	{
		/// <summary>
		/// Declaration order sets the underlying values. TDrawingTextAttributes.CompareTo orders
		/// runs by them, so reordering members changes sort results.
		/// </summary>
		None,
		Words,
		Single,
		Double,
		Heavy,
		Dotted,
		DottedHeavy,
		Dash,
		DashHeavy,
		DashLong,
		DashLongHeavy,
		DotDash,
		DotDashHeavy,
		DotDotDash,
		DotDotDashHeavy,
		Wavy,
		WavyHeavy,
		WavyDouble
	}

	/// <summary>Strike through of a text run in a drawing.</summary>
	public enum TDrawingTextStrike
	{
		None,
		Single,
		Double
	}

	/// <summary>Capitalization of a text run in a drawing.</summary>
	public enum TDrawingTextCapitalization
	{
		None,
		Small,
		All
	}
}
