/*
 * Copies the record's 16-bit value into the sheet's default row height.
 */
namespace XlsRecords
{
	internal class DefaultRowHeightRecord : ValueRecord
	{
		internal DefaultRowHeightRecord(int recordId, byte[] data) : base(data)
		{
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.Sheet.DefaultRowHeight = this.ShortValue;
		}
	}
}
