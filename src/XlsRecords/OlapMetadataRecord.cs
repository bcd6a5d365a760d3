namespace XlsRecords
{
	/// <summary>
	/// MDTINFO, MDXSTR, MDXTUPLE, MDXSET, MDXPROP, MDXKPI and MDB records: the OLAP metadata of the workbook.
	/// </summary>
	internal class OlapMetadataRecord : BiffRecord2
	{
		/// <summary>
		/// Holds the record id and its raw bytes without parsing them.
		/// </summary>
		internal OlapMetadataRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
