namespace XlsRecords
{
	/// <summary>
	/// DROPDOWNOBJIDS record: the ids of the autofilter dropdown objects.
	/// </summary>
	internal class DropDownObjIdsRecord : BiffRecord2
	{
		/// <summary>
		/// Nothing is parsed; the bytes go to the base unchanged.
		/// </summary>
		internal DropDownObjIdsRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
