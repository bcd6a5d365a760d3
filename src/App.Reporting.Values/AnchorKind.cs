namespace App.Reporting.Values
{
	/// <summary>
	/// How two cell ranges lie to each other.
	/// </summary>
	internal enum AnchorKind
	{
		/// <summary>They don't intersect.</summary>
		None,
		/// <summary>They are the same range.</summary>
		Same,
		/// <summary>The first range lies inside the second.</summary>
		Range1InRange2,
		/// <summary>The second range lies inside the first.</summary>
		Range2InRange1,
		/// <summary>They intersect, and neither holds the other.</summary>
		Overlap
	}
}
