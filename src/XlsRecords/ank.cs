namespace XlsRecords
{
	/// <summary>
	/// USERSVIEWEND record: ends the custom view of a sheet.
	/// </summary>
	internal class ank : BiffRecord2
	{
		internal ank(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
