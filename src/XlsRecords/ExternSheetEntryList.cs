/*
 * Keeps the ordered list of book/sheet-range entries that sheet references point at. ReadEntries
 * loads them from a record whose first word is the entry count, reading across its chained
 * records. WriteEntries splits them into one header record plus continuation records of at most
 * 1370 entries each, and GetDataSize predicts the bytes that write produces. AdjustSheetIndexes
 * renumbers the entries of self-referencing books when sheets are inserted or removed, so it needs
 * the matching ExternalBookList.
 */
using System;
using System.Collections.Generic;
using XlsErr = FlexCel.XlsAdapter.XlsErr;

namespace XlsRecords
{
	internal class ExternSheetEntryList
	{
		private const int ExternSheetRecordId = 0x17;
		private const int ContinueRecordId = 0x3C;
		/// <summary>
		/// 1370 entries of EntrySize bytes each (1370 * 6 = 8220), the entry payload allowed in one
		/// record.
		/// </summary>
		private const int MaxEntryBytes = 8220;
		private const int EntriesPerRecord = 1370;
		private const int EntrySize = 6;
		private const int MaxSheetCount = 0xFFFA;
		/// <summary>
		/// Values at or above NoSheet are markers, not sheet positions, and AdjustSheetIndexes
		/// never shifts them.
		/// </summary>
		private const int NoSheet = 0xFFFE;
		private const int DeletedSheet = 0xFFFF;

		protected List<ExternSheetEntry> Entries;

		internal ExternSheetEntryList()
		{
			Entries = new List<ExternSheetEntry>();
		}

		internal int Add(ExternSheetEntry entry)
		{
			Entries.Add(entry);
			return Entries.Count - 1;
		}

		internal ExternSheetEntry this[int index]
		{
			get { return Entries[index]; }
			set { Entries[index] = value; }
		}

		internal int Count
		{
			get { return Entries.Count; }
		}

		internal void ReadEntries(ExternSheetRecord record)
		{
			int counter = ByteBufferHelper.ReadUInt16(record.fData, 0);
			int pos = 2;
			BiffRecord2 current = record;
			byte[] bookIndex = new byte[2];
			byte[] firstSheet = new byte[2];
			byte[] lastSheet = new byte[2];
			for (int i = 0; i < counter; i++)
			{
				// CopyRecordChain takes current and pos by ref, so one entry's words can be read
				// across the record chain.
				ByteBufferHelper.CopyRecordChain(ref current, ref pos, bookIndex);
				ByteBufferHelper.CopyRecordChain(ref current, ref pos, firstSheet);
				ByteBufferHelper.CopyRecordChain(ref current, ref pos, lastSheet);
				this.Add(new ExternSheetEntry(BitConverter.ToUInt16(bookIndex, 0), BitConverter.ToUInt16(firstSheet, 0), BitConverter.ToUInt16(lastSheet, 0)));
			}
		}

		internal void WriteEntries(IBinaryWriter writer, RecordWriteContext context)
		{
			if (this.Count == 0) return;

			// Index of the last record needed. Example: Count = 2000 gives 12000 bytes, and (12000
			// - 1) / 8220 = 1, so two records are written.
			int lastRecord = (EntrySize * Count - 1) / MaxEntryBytes;
			for (int idx = 0; idx <= lastRecord; idx++)
			{
				int saveCount = 0;
				if (idx < lastRecord)
				{
					saveCount = EntriesPerRecord;
				}
				else
				{
					// Entries left over for the final record. With Count = 2000 this is ((11999 %
					// 8220) + 1) / 6 = 3780 / 6 = 630, and 1370 + 630 = 2000. The -1/+1 keeps an
					// exact multiple of 8220 from producing an empty record.
					saveCount = ((EntrySize * Count - 1) % MaxEntryBytes + 1) / EntrySize;
				}
				int dataLength = saveCount * EntrySize;
				int recordId = ContinueRecordId;
				if (idx == 0)
				{
					recordId = ExternSheetRecordId;
					// Only the first record carries the extra 2-byte entry count, so its declared
					// length is, for example, 1370 * 6 + 2 = 8222.
					dataLength += 2;
				}
				writer.WriteKeyedPair((ushort)recordId, (ushort)dataLength);
				if (idx == 0)
				{
					writer.WriteUInt16((ushort)Count);
				}
				for (int i = idx * EntriesPerRecord; i < idx * EntriesPerRecord + saveCount; i++)
				{
					Entries[i].WriteEntry(writer, context);
				}
			}
		}

		internal long GetDataSize()
		{
			if (this.Count == 0) return 0;
			// Adds the 2-byte count, a 4-byte id/length header per record and 6 bytes per entry.
			// For Count = 2000 that is 2 + 2 * 4 + 12000 = 12010.
			return 2 + (((EntrySize * Count - 1) / MaxEntryBytes + 1) * 4 + EntrySize * Count);
		}

		internal void AdjustSheetIndexes(int firstSheet, int shift, ExternalBookList books)
		{
			for (int i = 0; i < this.Count; i++)
			{
				int bookIndex = Entries[i].BookIndex;
				if (bookIndex >= 0 && bookIndex < books.Count && books[bookIndex].IsSelfReference())
				{
					// With a negative shift (removal), entries pointing into [firstSheet,
					// firstSheet - shift) are marked DeletedSheet. With a positive shift the range
					// is empty and nothing is marked. Example: firstSheet = 2 and shift = -1 marks
					// sheet 2 and moves sheet 5 to 4.
					if (Entries[i].FirstSheet >= firstSheet && Entries[i].FirstSheet < firstSheet - shift)
					{
						Entries[i].FirstSheet = DeletedSheet;
					}

					if (Entries[i].LastSheet >= firstSheet && Entries[i].LastSheet < firstSheet - shift)
					{
						Entries[i].LastSheet = DeletedSheet;
					}

					// DeletedSheet and NoSheet are both at or above NoSheet, so sheets just marked
					// are skipped here. AddIntChecked is given MaxSheetCount and ErrTooManySheets
					// as its limit and error.
					if (Entries[i].FirstSheet < NoSheet && Entries[i].FirstSheet >= firstSheet)
					{
						ByteBufferHelper.AddIntChecked(ref Entries[i].FirstSheet, shift, MaxSheetCount, XlsErr.ErrTooManySheets);
					}
					if (Entries[i].LastSheet < NoSheet && Entries[i].LastSheet >= firstSheet)
					{
						ByteBufferHelper.AddIntChecked(ref Entries[i].LastSheet, shift, MaxSheetCount, XlsErr.ErrTooManySheets);
					}
				}
			}
		}
	}
}
