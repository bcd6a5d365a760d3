namespace XlsRecords
{
	/// <summary>
	/// The page breaks of a sheet, rows or columns.
	/// </summary>
	internal interface IRowAccess
	{
		PageBreakBase GetBreak(int index);
		int CountItems();
		void AddBreak(int index, int minIndex, int maxIndex, bool isPlaceholder);
	}
}
