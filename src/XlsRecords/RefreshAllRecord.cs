namespace XlsRecords
{
	/// <summary>
	/// REFRESHALL record: refresh all external data when the file is loaded.
	/// </summary>
	internal class RefreshAllRecord : WordValueRecord
	{
		internal RefreshAllRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// Stores the flag as a word value: 1 when true, 0 when false.
		/// </summary>
		internal static void Write(IBinaryWriter writer, bool value)
		{
			WriteValue(writer, 439, value ? 1 : 0);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.RefreshAll = GetFlag();
		}
	}
}
