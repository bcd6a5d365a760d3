namespace XlsRecords
{
	/// <summary>
	/// Kind of a shared feature (FEAT / FEATHEADR records), the word at offset 12 of the record (2 protection, 3 ignored errors, 4 smart tags, 5 table).
	/// </summary>
	internal enum LineKind
	{
	}
}
