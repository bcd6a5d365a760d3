namespace XlsRecords
{
	/// <summary>
	/// WSBOOL record: the outline and fit to page options of a sheet.
	/// </summary>
	internal class alf : BiffRecord2
	{
		internal alf(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
