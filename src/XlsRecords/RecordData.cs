namespace XlsRecords
{
	/// <summary>
	/// One extended property of a cell format, as an XFEXT record holds it.
	/// </summary>
	internal class RecordData
	{
		internal RecordKind Kind;
		internal byte[] Data;
	}
}
