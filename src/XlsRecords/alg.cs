namespace XlsRecords
{
	/// <summary>
	/// AUTOFILTERINFO record: the number of autofilter columns of a sheet.
	/// </summary>
	internal class alg : BiffRecord2
	{
		internal alg(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
