namespace XlsRecords
{
	/// <summary>
	/// DROPDOWNOBJIDS record: the ids of the autofilter dropdown objects.
	/// </summary>
	internal class amr : BiffRecord2
	{
		internal amr(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
