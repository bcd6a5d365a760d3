namespace XlsRecords
{
	/// <summary>
	/// HCENTER record, the first flag of the print settings of a custom view.
	/// </summary>
	internal class ScaleWithDocRecord : BoolRecord
	{
		private const int RecordId = 0x0083;

		internal ScaleWithDocRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			Write(writer, RecordId, value);
		}
	}
}
