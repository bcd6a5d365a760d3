namespace XlsRecords
{
	/// <summary>
	/// VCENTER record, the second flag of the print settings of a custom view.
	/// </summary>
	internal class DifferentFirstPageRecord : BoolRecord
	{
		private const int RecordId = 0x0084;

		internal DifferentFirstPageRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			Write(writer, RecordId, value);
		}
	}
}
