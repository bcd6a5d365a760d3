namespace XlsRecords
{
	/// <summary>
	/// PLS record: the printer settings (a DEVMODE) of a sheet or of a custom view.
	/// </summary>
	internal class PrintAreaRecord : BiffRecord2
	{
		internal PrintAreaRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
