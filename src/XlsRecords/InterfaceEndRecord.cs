namespace XlsRecords
{
	/// <summary>
	/// INTERFACEEND record: ends the user interface records of the workbook.
	/// </summary>
	internal class InterfaceEndRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal InterfaceEndRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
