namespace XlsRecords
{
	/// <summary>
	/// FEAT record: a shared feature (protection, ignored errors, smart tags) of a sheet.
	/// </summary>
	internal class ane : BiffRecord2
	{
		internal ane(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
