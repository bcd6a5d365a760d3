namespace XlsRecords
{
	/// <summary>
	/// DV record: a data validation rule of a sheet.
	/// </summary>
	internal class DvRecord : BiffRecord2
	{
		/// <summary>
		/// The rule's bytes are stored unparsed by the base.
		/// </summary>
		internal DvRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
