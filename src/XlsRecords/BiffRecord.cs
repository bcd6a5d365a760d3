using System;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A record of a BIFF8 stream.
	/// </summary>
	internal abstract class BiffRecord
	{
		/// <summary>Hangs a CONTINUE record on this one.</summary>
		internal virtual void SetContinuation(RawRecord aContinuation)
		{
		}

		/// <summary>A record that keeps only its values has no id nor data of its own to write.</summary>
		internal virtual int GetRecordId()
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
			return -1;
		}

		/// <summary>Size of the record's data, without the header.</summary>
		internal virtual int GetDataSize()
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
			return -1;
		}

		/// <summary>Size of the record as written: header (id and length) and data.</summary>
		internal virtual int GetRecordSize()
		{
			return GetDataSize() + 4;
		}

		/// <summary>
		/// Equal to the record size unless a subclass counts more.
		/// </summary>
		internal virtual int GetTotalSize()
		{
			return GetRecordSize();
		}

		/// <summary>The cell format of the record, or -1 for a record that has none.</summary>
		internal virtual int GetXfIndex()
		{
			return -1;
		}

		/// <summary>Hands a record of the globals to the workbook; one the workbook has no place for is kept with the other records before EOF.</summary>
		internal virtual void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetOtherRecords().Add(this);
		}

		/// <summary>Hands the loaded record to the sheet it belongs to; a record the sheet does not keep is skipped.</summary>
		internal virtual void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
		}

		/// <summary>A copy of the record, or null for no record.</summary>
		internal static BiffRecord Clone(BiffRecord record, ObjectLinkInfo linkInfo)
		{
			if (record == null) return null;
			return record.Clone(linkInfo);
		}

		protected virtual BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			// Shallow copy; subclasses holding arrays or linked records copy those themselves.
			return (BiffRecord)MemberwiseClone();
		}

		/// <summary>Writes the record to a BIFF8 stream.</summary>
		internal virtual void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}

		/// <summary>Writes the record to a pxl stream; a record with nothing to say there writes nothing.</summary>
		internal virtual void WriteBiff(BiffWriter writer, int row, WorkbookHelper helper)
		{
		}
	}

	/// <summary>
	/// A BIFF8 record with its id and its data, and the CONTINUE records that follow it.
	/// </summary>
	internal class BiffRecord2 : BiffRecord
	{
		internal int Id;
		/// <summary>The data of the record, without the header.</summary>
		internal byte[] fData;
		/// <summary>The CONTINUE record after this one, or null.</summary>
		internal BiffRecord2 fNextRecord;

		internal BiffRecord2(int aId, byte[] aData)
		{
			Id = aId;
			fData = aData;
		}

		internal byte[] Data { get { return fData; } }
		internal BiffRecord2 NextRecord { get { return fNextRecord; } }

		internal int DataLength()
		{
			return fData == null ? 0 : fData.Length;
		}

		internal int RecordLength()
		{
			return DataLength();
		}

		internal override void SetContinuation(RawRecord aContinuation)
		{
			fNextRecord = aContinuation;
		}

		internal override int GetRecordId()
		{
			return Id;
		}

		internal override int GetDataSize()
		{
			return DataLength();
		}

		/// <summary>Header and data of this record and of the CONTINUE records after it.</summary>
		internal override int GetRecordSize()
		{
			// Counts the whole chain: a 10-byte record with one 6-byte continuation gives 14 + 10
			// = 24.
			return base.GetRecordSize() + (fNextRecord == null ? 0 : fNextRecord.GetRecordSize());
		}

		protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			BiffRecord2 result = (BiffRecord2)base.Clone(linkInfo);
			// The data is copied so the clone can be edited on its own, and the continuation chain
			// is cloned too.
			if (fData != null) result.fData = (byte[])fData.Clone();
			result.fNextRecord = (BiffRecord2)BiffRecord.Clone(fNextRecord, linkInfo);
			return result;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			// Header, then data, then each continuation with its own header, in chain order.
			writer.WriteKeyedPair((ushort)Id, (ushort)DataLength());
			if (fData != null) writer.Write(fData, DataLength());
			if (fNextRecord != null) fNextRecord.WriteTo(writer, context, row);
		}

		internal int GetWord(int pos)
		{
			// Little-endian word at pos; pos + 1 must be inside the data.
			return fData[pos] | (fData[pos + 1] << 8);
		}

		internal void SetWord(int pos, int value)
		{
			fData[pos] = (byte)value;
			fData[pos + 1] = (byte)(value >> 8);
		}

		internal long GetCardinal(int pos)
		{
			// The cast to uint keeps a high bit from making the value negative: FF FF FF FF reads
			// as 4294967295, not -1.
			return (uint)(fData[pos] | (fData[pos + 1] << 8) | (fData[pos + 2] << 16) | (fData[pos + 3] << 24));
		}

		internal int ReadWord(int pos)
		{
			return GetWord(pos);
		}

		internal void WriteWord(int pos, int value)
		{
			SetWord(pos, value);
		}

		internal long ReadCardinal(int pos)
		{
			return GetCardinal(pos);
		}

		internal void WriteCardinal(int pos, long value)
		{
			ByteBufferHelper.WriteUInt32(fData, pos, (uint)value);
		}

		/// <summary>A copy of count bytes of the data from pos.</summary>
		internal byte[] CopyData(int pos, int count)
		{
			// Throws when pos + count runs past the data.
			byte[] result = new byte[count];
			Array.Copy(fData, pos, result, 0, count);
			return result;
		}
	}
}
