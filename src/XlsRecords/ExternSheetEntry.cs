/*
 * Holds one reference of a book index plus a first and last sheet index. WriteEntry writes them as
 * three 16-bit words (6 bytes), casting the int sheet fields to ushort.
 */
namespace XlsRecords
{
	internal class ExternSheetEntry
	{
		internal ushort BookIndex;
		internal int FirstSheet;
		internal int LastSheet;

		internal ExternSheetEntry(int bookIndex, int firstSheet, int lastSheet)
		{
			this.BookIndex = (ushort)bookIndex;
			this.FirstSheet = firstSheet;
			this.LastSheet = lastSheet;
		}

		internal void WriteEntry(IBinaryWriter writer, RecordWriteContext context)
		{
			writer.WriteUInt16(this.BookIndex);
			writer.WriteUInt16((ushort)FirstSheet);
			writer.WriteUInt16((ushort)LastSheet);
		}
	}
}
