/*
 * Base of the cells a sheet keeps: it reads the column and the cell format from a record's data,
 * or takes them directly, and writes them back in the BIFF8 layout after the fields the base type
 * writes. GetDataSize and WriteTo go together: the size is the base size plus the two-byte format
 * word that WriteTo adds. Merging a cell into a MULBLANK or MULRK record is off by default, and
 * every write method for those records throws an internal error unless a cell kind overrides it.
 */
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A cell of a sheet: its column (IndexedCell), its cell format and the value its kind keeps.
	/// </summary>
	internal abstract class CellRecord : IndexedCell
	{
		internal int XF;
		internal ObjectList Attachments;

		/// <summary>
		/// The record data holds the column as a word at offset 2 and the format index as a word at
		/// offset 4; when a string table is given, the index read from the file is mapped through
		/// it.
		/// </summary>
		internal CellRecord(int id, byte[] data, SharedStringTable2 strings)
			: base(id, ByteBufferHelper.ReadUInt16(data, 2))
		{
			XF = ByteBufferHelper.ReadUInt16(data, 4);
			if (strings != null) XF = strings.MapStandardIndex(XF);
		}

		internal CellRecord(int id, int column, int xf)
			: base(id, column)
		{
			XF = xf;
		}

		#region The column, format and id under the names the cells use
		internal int Col { get { return Column; } set { Column = value; } }
		internal int ColumnIndex { get { return Column; } set { Column = value; } }
		internal int XfIndex { get { return XF; } set { XF = value; } }
		internal int ActualXfInCells { get { return XF; } set { XF = value; } }
		internal int RecordId { get { return FormatIndex; } }
		#endregion

		internal override int GetXfIndex()
		{
			return XF;
		}

		internal virtual object GetValue(ISheetAccess sheet)
		{
			return null;
		}

		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			// In virtual mode the store passes the cell to the reader and does not keep it.
			context.Cells.SetCell(this, row, reader.virtualReader);
		}

		internal void AddAttachment(FormatItem attachment)
		{
			ObjectList.Add(ref Attachments, attachment);
		}

		#region BIFF8
		/// <summary>Size of the data: row, column, format and what the cell's kind adds.</summary>
		internal virtual int GetDataLength()
		{
			// The two extra bytes are the format word that WriteTo writes after the base fields.
			return base.GetDataSize() + 2;
		}

		internal override int GetDataSize()
		{
			return GetDataLength();
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			base.WriteTo(writer, context, row);
			// The context maps the stored format index to the one written to the file.
			writer.WriteUInt16(context.GetBiffXfIndex(XF));
		}

		/// <summary>Whether the next cell of the row can go with this one in a MULBLANK or MULRK record.</summary>
		internal virtual bool IsContiguousWith(CellRecord other, int lastColumn)
		{
			// Returning false keeps a cell kind that doesn't override this out of MULBLANK and
			// MULRK records, so the throwing methods below are not reached for it.
			return false;
		}

		internal virtual int GetStandaloneRecordSize()
		{
			return GetRecordSize();
		}

		internal virtual int GetHeaderSize()
		{
			return 0;
		}

		internal virtual int GetTrailerSize()
		{
			return 0;
		}

		internal virtual void WriteMulBlank(IBinaryWriter writer, RecordWriteContext context, int row, int totalSize)
		{
			// A cell kind that can join a MULBLANK or MULRK record must override this and the
			// other methods that throw here.
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}

		internal virtual void WriteMulRk(IBinaryWriter writer, RecordWriteContext context, int row, int totalSize)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}

		internal virtual void WriteRkBody(IBinaryWriter writer, RecordWriteContext context)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}

		internal virtual void WriteBlankBody(IBinaryWriter writer, RecordWriteContext context)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}

		internal virtual void WriteBlankTrailer(IBinaryWriter writer, RecordWriteContext context)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}

		internal virtual void WriteTrailer(IBinaryWriter writer, RecordWriteContext context)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}
		#endregion

		#region Pxl
		internal bool CanWriteBiff(int row)
		{
			// This and CanWrite give the same answer.
			return CanUseShortRecord(row);
		}

		internal bool CanWrite(int row)
		{
			return CanUseShortRecord(row);
		}

		internal void WriteFormats(BiffWriter writer, int row, WorkbookHelper helper)
		{
			base.WriteBiff(writer, row, helper);
		}
		#endregion

		internal abstract void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool isSparse);
	}
}
