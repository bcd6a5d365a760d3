namespace XlsRecords
{
	/// <summary>
	/// PLS record: the printer settings of a sheet.
	/// </summary>
	internal class ala : BiffRecord2
	{
		internal ala(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
