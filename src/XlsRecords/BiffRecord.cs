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

		internal virtual int GetTotalSize()
		{
			return GetRecordSize();
		}

		/// <summary>The cell format of the record, or -1 for a record that has none.</summary>
		internal virtual int GetXfIndex()
		{
			return -1;
		}
	}

	/// <summary>
	/// A BIFF8 record with its id and its data, and the CONTINUE records that follow it.
	/// </summary>
	internal class BiffRecord2 : BiffRecord
	{
		internal int Id;
		/// <summary>The data of the record, without the header.</summary>
		internal byte[] enc;
		/// <summary>The CONTINUE record after this one, or null.</summary>
		internal BiffRecord2 ene;

		internal BiffRecord2(int aId, byte[] aData)
		{
			Id = aId;
			enc = aData;
		}

		internal byte[] Data { get { return enc; } }
		internal BiffRecord2 NextRecord { get { return ene; } }

		internal int enl()
		{
			return enc == null ? 0 : enc.Length;
		}

		internal int RecordLength()
		{
			return enl();
		}

		internal override void SetContinuation(RawRecord aContinuation)
		{
			ene = aContinuation;
		}

		internal override int GetRecordId()
		{
			return Id;
		}

		internal override int GetDataSize()
		{
			return enl();
		}

		/// <summary>Header and data of this record and of the CONTINUE records after it.</summary>
		internal override int GetRecordSize()
		{
			return base.GetRecordSize() + (ene == null ? 0 : ene.GetRecordSize());
		}

		internal int GetWord(int pos)
		{
			return enc[pos] | (enc[pos + 1] << 8);
		}

		internal void SetWord(int pos, int value)
		{
			enc[pos] = (byte)value;
			enc[pos + 1] = (byte)(value >> 8);
		}

		internal long GetCardinal(int pos)
		{
			return (uint)(enc[pos] | (enc[pos + 1] << 8) | (enc[pos + 2] << 16) | (enc[pos + 3] << 24));
		}
	}
}
