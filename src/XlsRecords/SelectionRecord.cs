namespace XlsRecords
{
	/// <summary>
	/// PLV record: the page layout view options of a sheet window, written after the window settings.
	/// </summary>
	internal class SelectionRecord : BiffRecord2
	{
		internal SelectionRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
