namespace XlsRecords
{
	/// <summary>
	/// The kind of a range entry of a series group: 1, 2 and 3 name its three entries.
	/// </summary>
	internal enum TextAlignment
	{
	}
}
