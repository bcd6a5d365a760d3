namespace XlsRecords
{
	/// <summary>
	/// The printer settings a sheet view prints with.
	/// </summary>
	internal class PrintAreaRecord : BiffRecord2
	{
		internal PrintAreaRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
