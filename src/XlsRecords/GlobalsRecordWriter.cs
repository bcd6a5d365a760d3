namespace XlsRecords
{
	/// <summary>
	/// Writes the single records of the globals that may be missing.
	/// </summary>
	internal class GlobalsRecordWriter
	{
		private IBinaryWriter writer;
		private RecordWriteContext context;

		internal GlobalsRecordWriter(IBinaryWriter aWriter, RecordWriteContext aContext)
		{
			writer = aWriter;
			context = aContext;
		}

		/// <summary>
		/// A null record is skipped, so a missing record writes nothing.
		/// </summary>
		internal void WriteRecord(BiffRecord record)
		{
			if (record != null) record.WriteTo(writer, context, 0);
		}
	}
}
