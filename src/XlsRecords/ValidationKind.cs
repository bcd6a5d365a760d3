namespace XlsRecords
{
	/// <summary>
	/// The formula mode of the workbook's options record.
	/// </summary>
	internal enum ValidationKind
	{
		StandardFormulas = 0
	}
}
