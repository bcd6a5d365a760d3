namespace XlsRecords
{
	/// <summary>
	/// Workbook state nothing reads yet.
	/// </summary>
	internal class ajp
	{
	}
}
