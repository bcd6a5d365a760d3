namespace XlsRecords
{
	/// <summary>
	/// The page breaks of a sheet, rows or columns.
	/// </summary>
	internal interface IRowAccess
	{
	}
}
