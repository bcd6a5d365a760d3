/*
 * Applies the stored 16-bit value as the sheet's default column width, and writes that value in
 * two output layouts, each clamped to 0-255.
 */
namespace XlsRecords
{
	internal class DefaultColumnWidthRecord : ValueRecord
	{
		internal DefaultColumnWidthRecord(int recordId, byte[] data) : base(data)
		{
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.Sheet.DefaultColumnWidth = this.ShortValue;
		}
		internal static void WriteDefaultWidth(IBinaryWriter writer, int width)
		{
			if (width > 255)
			{
				width = 255;
			}
			if (width < 0)
			{
				width = 0;
			}
			// Record 85 with a 2-byte payload.
			writer.WriteKeyedPair(85, 2);
			writer.WriteUInt16((ushort)width);
		}
		internal static void WriteDefaultWidthBiff(BiffWriter writer, int width)
		{
			writer.WriteByteValue(85);
			writer.WriteUInt16(0);
			if (width > 255)
			{
				width = 255;
			}
			if (width < 0)
			{
				width = 0;
			}
			// The width goes in the high byte of the word, so a width of 8 is written as 2048.
			writer.WriteUInt16((ushort)(width << 8));
			writer.WriteUInt16(0);
		}
	}
}
