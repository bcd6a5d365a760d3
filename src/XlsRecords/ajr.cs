namespace XlsRecords
{
	/// <summary>
	/// Writes the single records of the globals that may be missing.
	/// </summary>
	internal class ajr
	{
		private IBinaryWriter writer;
		private RecordWriteContext context;

		internal ajr(IBinaryWriter aWriter, RecordWriteContext aContext)
		{
			writer = aWriter;
			context = aContext;
		}

		internal void mjd(BiffRecord record)
		{
			if (record != null) record.WriteTo(writer, context, 0);
		}
	}
}
