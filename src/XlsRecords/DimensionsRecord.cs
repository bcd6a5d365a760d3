/*
 * Reads the sheet's used area from its data (32-bit rows at offsets 0 and 4, 16-bit columns at
 * offsets 8 and 10) and publishes the record on the build context.
 */
namespace XlsRecords
{
	internal class DimensionsRecord : BiffRecord2
	{
		internal DimensionsRecord(int recordId, byte[] data) : base(recordId, data)
		{
		}
		internal long GetFirstRow()
		{
			return this.GetCardinal(0);
		}
		internal long GetLastRow()
		{
			return this.GetCardinal(4);
		}
		internal int GetFirstColumn()
		{
			return this.GetWord(8);
		}
		internal int GetLastColumn()
		{
			return this.GetWord(10);
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.Dimensions = this;
		}
	}
}
