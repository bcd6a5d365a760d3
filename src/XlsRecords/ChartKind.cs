namespace XlsRecords
{
	/// <summary>
	/// Where a parsed formula is written; tokens not allowed there are written as #N/A.
	/// </summary>
	internal enum ChartKind
	{
		Formula = 0,
		Normal = 0,
		A = 0,
		Name = 1,
		Stream = 1,
		ConditionalFormat = 2,
		Copy = 2,
		DataValidation = 3,
		Chart = 4
	}
}
