using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// The drawing group of the workbook (MSODRAWINGGROUP) or its header and footer pictures (HFPicture):
	/// the records as they were read, written back in order.
	/// </summary>
	internal class DrawingRecordParts
	{
		private TokenKind recordId;
		private int headerSize;
		private List<byte[]> parts;
		private long cachedSize;

		internal DrawingRecordParts(TokenKind aRecordId, int aHeaderSize)
		{
			recordId = aRecordId;
			headerSize = aHeaderSize;
			parts = new List<byte[]>();
			cachedSize = -1;
		}

		/// <summary>Keeps the data of a record of the group; one with no more than its header holds no drawing and is dropped.</summary>
		internal void AddRecord(XlsWriterBase reader, BiffRecord2 record, bool replace)
		{
			// With replace, every part kept before is discarded, so only this record and the ones
			// after it are written.
			if (replace) parts.Clear();
			if (record.DataLength() > headerSize) parts.Add(record.Data);
			// Any change to the parts makes the cached size stale.
			cachedSize = -1;
		}

		/// <summary>Keeps a header and footer picture record of a sheet or chart sheet.</summary>
		internal void AddHeaderFooterPicture(XlsWriterBase reader, WorkbookModel workbook, BiffRecord2 record, bool isChart)
		{
			AddRecord(reader, record, false);
		}

		internal long GetTotalSize()
		{
			if (cachedSize < 0)
			{
				cachedSize = 0;
				// Each part costs 4 bytes of record header (id and length) plus its data. For
				// example, parts of 100 and 20 bytes give 128.
				foreach (byte[] part in parts) cachedSize += 4 + part.Length;
			}
			return cachedSize;
		}

		internal void WriteRecords(IBinaryWriter writer, RecordWriteContext context)
		{
			foreach (byte[] part in parts)
			{
				// The length is written as 16 bits, so each part must be at most 65535 bytes.
				writer.WriteKeyedPair((ushort)recordId, (ushort)part.Length);
				writer.Write(part, part.Length);
			}
		}

		internal void ResetCache()
		{
			cachedSize = -1;
		}
	}
}
