namespace XlsRecords
{
	/// <summary>
	/// PRINTGRIDLINES record: the gridlines of the sheet are printed.
	/// </summary>
	internal class PrintGridlinesRecord : BoolRecord
	{
		private const int RecordId = 0x002B;

		internal PrintGridlinesRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			Write(writer, RecordId, value);
		}
	}
}
