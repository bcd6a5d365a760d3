namespace XlsRecords
{
	/// <summary>
	/// DSF record: the file is not a dual stream (BIFF5 and BIFF8) file. Always written again, never kept.
	/// </summary>
	internal class DsfRecord : SimpleRecord
	{
		internal static int GetSize()
		{
			// 4 bytes of record header plus one 2-byte value.
			return 6;
		}

		internal static void Write(IBinaryWriter writer)
		{
			// Record 353 with 2 bytes of data, then the value zero.
			writer.WriteKeyedPair(353, 2);
			writer.WriteUInt16(0);
		}

		/// <summary>
		/// Nothing is kept; Write emits the record again on save.
		/// </summary>
		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
		}
	}
}
