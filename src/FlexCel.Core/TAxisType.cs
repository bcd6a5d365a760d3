namespace FlexCel.Core
{
	/// <summary>
	/// The kind of a chart axis, as the AXIS record of a chart keeps it.
	/// </summary>
	public enum TAxisType
	{
		/// <summary>The category (X) axis.</summary>
		Category = 0,
		/// <summary>The value (Y) axis.</summary>
		Value = 1
	}
}
