namespace XlsRecords
{
	/// <summary>
	/// Reads records into a workbook.
	/// </summary>
	internal class ajs
	{
		private WorkbookModel workbook;

		internal ajs(WorkbookModel aWorkbook)
		{
			workbook = aWorkbook;
		}
	}
}
