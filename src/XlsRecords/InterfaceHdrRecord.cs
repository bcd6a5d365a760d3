namespace XlsRecords
{
	/// <summary>
	/// INTERFACEHDR record: starts the user interface records of the workbook.
	/// </summary>
	internal class InterfaceHdrRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal InterfaceHdrRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
