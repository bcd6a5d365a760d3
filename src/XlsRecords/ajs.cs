namespace XlsRecords
{
	/// <summary>
	/// What WorkbookModel.CreateRecordReader hands out. Nothing calls it, so it holds nothing.
	/// </summary>
	internal class ajs
	{
		internal ajs(WorkbookModel aWorkbook)
		{
		}
	}
}
