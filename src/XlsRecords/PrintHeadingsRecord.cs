namespace XlsRecords
{
	/// <summary>
	/// PRINTHEADERS record: the row and column headings of the sheet are printed.
	/// </summary>
	internal class PrintHeadingsRecord : BoolRecord
	{
		private const int RecordId = 0x002A;

		internal PrintHeadingsRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			Write(writer, RecordId, value);
		}
	}
}
