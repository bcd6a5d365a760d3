namespace XlsRecords
{
	/// <summary>
	/// MERGECELLS record: the merged cell ranges of a sheet.
	/// </summary>
	internal class agb : BiffRecord2
	{
		internal agb(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.MergedCells.ReadRecord(reader, this);
		}
	}
}
