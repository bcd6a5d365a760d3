namespace XlsRecords
{
	/// <summary>
	/// Kind of a shared feature (FEAT / FEATHEADR records), the word at offset 12 of the record.
	/// </summary>
	internal enum LineKind
	{
		Protection = 2,
		Fec2 = 3,
		Factoid = 4,
		List = 5
	}
}
