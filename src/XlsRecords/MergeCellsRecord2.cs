namespace XlsRecords
{
	/// <summary>
	/// MERGECELLS record: the merged cell ranges of a sheet.
	/// </summary>
	internal class MergeCellsRecord2 : BiffRecord2
	{
		internal MergeCellsRecord2(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			// Passes the record to the context's merged cell list for reading.
			context.MergedCells.ReadRecord(reader, this);
		}
	}
}
