namespace XlsRecords
{
	/// <summary>
	/// A record that keeps only the values it reads, not its id and data.
	/// </summary>
	internal abstract class SimpleRecord : BiffRecord
	{
	}
}
