/*
 * Holds a rectangular block of cells together with two referenced cells and an options word. Its
 * bits 0x10 and 0x20 mark the first or second reference as invalid. On load and on every shift,
 * references pass through invalidation helpers: one whose row or column leaves the allowed range
 * becomes (-1, -1), its flag is set, and later shifts skip it. ShiftBy, ApplyInsert and ApplyMove
 * move the block and the references. An out-of-range block bound raises an error rather than being
 * invalidated. WriteTo clamps the references to 16-bit rows and 8-bit columns on temporary copies
 * and restores the options afterwards.
 */
namespace XlsRecords
{
    internal class RangeShiftRecord : XlsRecords.BiffRecord
    {
        private int recordId;
        internal int Options;
        internal int FirstRow;
        internal int LastRow;
        internal int FirstCol;
        internal int LastCol;
        internal int Ref1Row;
        internal int Ref1Col;
        internal int Ref2Row;
        internal int Ref2Col;

        private RangeShiftRecord(int id, byte[] data)
        {
            this.recordId = id;
            // Layout: rows as words at 0 and 2, columns as bytes at 4 and 5, options at 6, then
            // the two references as four words from 8.
            this.FirstRow = ByteBufferHelper.ReadUInt16(data,0);
            this.LastRow = ByteBufferHelper.ReadUInt16(data,2);
            this.FirstCol = data[4];
            this.LastCol = data[5];
            // Masking with -3 clears the bit with value 2 from the loaded options.
            this.Options = ByteBufferHelper.ReadUInt16(data,6) & -3;
            this.Ref1Row = ByteBufferHelper.ReadUInt16(data,8);
            this.Ref1Col = ByteBufferHelper.ReadUInt16(data,10);
            this.Ref2Row = ByteBufferHelper.ReadUInt16(data,12);
            this.Ref2Col = ByteBufferHelper.ReadUInt16(data,14);
            // A column above 255, or a reference whose flag is already set, is reset to (-1, -1).
            this.InvalidateIfColOutOfRange(ref this.Ref1Row, ref this.Ref1Col, 0xff, 0x10);
            this.InvalidateIfColOutOfRange(ref this.Ref2Row, ref this.Ref2Col, 0xff, 0x20);
        }

        internal RangeShiftRecord(int id, int options, int firstRow, int firstCol, int lastRow, int lastCol, int ref1Row, int ref1Col, int ref2Row, int ref2Col)
        {
            this.recordId = id;
            this.Options = options;
            this.FirstRow = firstRow;
            this.LastRow = lastRow;
            this.FirstCol = firstCol;
            this.LastCol = lastCol;
            this.Ref1Row = ref1Row;
            this.Ref1Col = ref1Col;
            this.Ref2Row = ref2Row;
            this.Ref2Col = ref2Col;
        }

        internal static XlsRecords.RangeShiftRecord FromBytes(int id, byte[] data)
        {
            return new XlsRecords.RangeShiftRecord(id, data);
        }

        internal override int GetRecordId()
        {
            return this.recordId;
        }

        internal void ShiftBy(int rowOffset, int colOffset)
        {
            // Block bounds must stay within the sheet limits or an error is thrown; references are
            // marked invalid instead.
            this.ShiftValue(ref this.FirstRow, rowOffset, FlexCel.Core.FlxConsts.Max_Rows, FlexCel.XlsAdapter.XlsErr.ErrTooManyRows);
            this.ShiftValue(ref this.LastRow, rowOffset, FlexCel.Core.FlxConsts.Max_Rows, FlexCel.XlsAdapter.XlsErr.ErrTooManyRows);
            this.ShiftValue(ref this.FirstCol, colOffset, FlexCel.Core.FlxConsts.Max_Columns, FlexCel.XlsAdapter.XlsErr.ErrTooManyColumns);
            this.ShiftValue(ref this.LastCol, colOffset, FlexCel.Core.FlxConsts.Max_Columns, FlexCel.XlsAdapter.XlsErr.ErrTooManyColumns);
            this.ShiftRefRow(ref this.Ref1Row, ref this.Ref1Col, rowOffset, 0x10);
            this.ShiftRefRow(ref this.Ref2Row, ref this.Ref2Col, rowOffset, 0x20);
            this.ShiftRefCol(ref this.Ref1Row, ref this.Ref1Col, colOffset, 0x10);
            this.ShiftRefCol(ref this.Ref2Row, ref this.Ref2Col, colOffset, 0x20);
        }

        internal void ApplyInsert(FlexCel.Core.TXlsCellRange range, int rowCount, int colCount)
        {
            // Rows shift only when both block columns lie in the range's columns; each bound at or
            // past range.Top moves, e.g. rows 10 to 12 with Top 11 and 2 inserted rows become 10
            // to 14.
            if (range.HasCol(this.FirstCol) && range.HasCol(this.LastCol))
            {
                if (this.FirstRow >= range.Top)
                {
                    this.ShiftValue(ref this.FirstRow, rowCount, FlexCel.Core.FlxConsts.Max_Rows, FlexCel.XlsAdapter.XlsErr.ErrTooManyRows);
                }
                if (this.LastRow >= range.Top)
                {
                    this.ShiftValue(ref this.LastRow, rowCount, FlexCel.Core.FlxConsts.Max_Rows, FlexCel.XlsAdapter.XlsErr.ErrTooManyRows);
                }
            }
            // Column counterpart: columns shift only when both block rows lie in the range's rows,
            // and each bound at or past range.Left moves by colCount.
            if (range.HasRow(this.FirstRow) && range.HasRow(this.LastRow))
            {
                if (this.FirstCol >= range.Left)
                {
                    this.ShiftValue(ref this.FirstCol, colCount, FlexCel.Core.FlxConsts.Max_Columns, FlexCel.XlsAdapter.XlsErr.ErrTooManyColumns);
                }
                if (this.LastCol >= range.Left)
                {
                    this.ShiftValue(ref this.LastCol, colCount, FlexCel.Core.FlxConsts.Max_Columns, FlexCel.XlsAdapter.XlsErr.ErrTooManyColumns);
                }
            }
            // Each reference moves on its own: rows shift only when its column lies in the range
            // and its row is at or past Top.
            if (range.HasCol(this.Ref1Col) && (this.Ref1Row >= range.Top))
            {
                this.ShiftRefRow(ref this.Ref1Row, ref this.Ref1Col, rowCount, 0x10);
            }
            if (range.HasCol(this.Ref2Col) && (this.Ref2Row >= range.Top))
            {
                this.ShiftRefRow(ref this.Ref2Row, ref this.Ref2Col, rowCount, 0x20);
            }
            if (range.HasRow(this.Ref1Row) && (this.Ref1Col >= range.Left))
            {
                this.ShiftRefCol(ref this.Ref1Row, ref this.Ref1Col, colCount, 0x10);
            }
            if (range.HasRow(this.Ref2Row) && (this.Ref2Col >= range.Left))
            {
                this.ShiftRefCol(ref this.Ref2Row, ref this.Ref2Col, colCount, 0x20);
            }
        }

        internal void ApplyMove(FlexCel.Core.TXlsCellRange range, int newRow, int newCol)
        {
            // The block moves only when all four bounds lie inside the moved range; the offset is
            // the target minus the range's top-left corner.
            if (range.HasCol(this.FirstCol) && (range.HasCol(this.LastCol) && (range.HasRow(this.FirstRow) && range.HasRow(this.LastRow))))
            {
                this.ShiftValue(ref this.FirstRow, newRow - range.Top, FlexCel.Core.FlxConsts.Max_Rows, FlexCel.XlsAdapter.XlsErr.ErrTooManyRows);
                this.ShiftValue(ref this.LastRow, newRow - range.Top, FlexCel.Core.FlxConsts.Max_Rows, FlexCel.XlsAdapter.XlsErr.ErrTooManyRows);
                this.ShiftValue(ref this.FirstCol, newCol - range.Left, FlexCel.Core.FlxConsts.Max_Columns, FlexCel.XlsAdapter.XlsErr.ErrTooManyColumns);
                this.ShiftValue(ref this.LastCol, newCol - range.Left, FlexCel.Core.FlxConsts.Max_Columns, FlexCel.XlsAdapter.XlsErr.ErrTooManyColumns);
            }

            else if ((range.HasCol(this.FirstCol) || range.HasCol(this.LastCol)) || (range.HasRow(this.FirstRow) || range.HasRow(this.LastRow)))
            {
                // Any bound inside the range without the whole block inside means a partial
                // overlap, which is an error.
                XlsRecords.ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrCantMovePartOfTable, new object[0]);
            }

            // A reference moves only when its cell lies inside the moved range.
            if (range.HasRow(this.Ref1Row) && range.HasCol(this.Ref1Col))
            {
                this.ShiftRefRow(ref this.Ref1Row, ref this.Ref1Col, newRow - range.Top, 0x10);
                this.ShiftRefCol(ref this.Ref1Row, ref this.Ref1Col, newCol - range.Left, 0x10);
            }
            if (range.HasRow(this.Ref2Row) && range.HasCol(this.Ref2Col))
            {
                this.ShiftRefRow(ref this.Ref2Row, ref this.Ref2Col, newRow - range.Top, 0x20);
                this.ShiftRefCol(ref this.Ref2Row, ref this.Ref2Col, newCol - range.Left, 0x20);
            }
        }

        private void ShiftValue(ref int value, int offset, int max, FlexCel.XlsAdapter.XlsErr error)
        {
            // Errors report one-based values with the limit as max + 1.
            value = value + offset;
            if ((value < 0) || (value > max))
            {
                XlsRecords.ErrorHandler.ThrowException(error, new object[] { value + 1, max + 1 });
            }
        }

        private void InvalidateIfColOutOfRange(ref int row, ref int col, int max, int flag)
        {
            // The invalidation also triggers when the flag is already set, so an invalid reference
            // stays at (-1, -1).
            if (((col > max) || (col < 0)) || ((this.Options & flag) != 0))
            {
                row = -1;
                col = -1;
                this.Options |= flag;
            }
        }

        private void ShiftRefCol(ref int row, ref int col, int offset, int flag)
        {
            // A column of -1 marks an invalid reference, so invalid references are never shifted.
            if (col >= 0)
            {
                col = col + offset;
                this.InvalidateIfColOutOfRange(ref row, ref col, FlexCel.Core.FlxConsts.Max_Columns, flag);
            }
        }

        private void InvalidateIfRowOutOfRange(ref int row, ref int col, int max, int flag)
        {
            if (((row > max) || (row < 0)) || ((this.Options & flag) != 0))
            {
                row = -1;
                col = -1;
                this.Options |= flag;
            }
        }

        private void ShiftRefRow(ref int row, ref int col, int offset, int flag)
        {
            if (col >= 0)
            {
                row = row + offset;
                this.InvalidateIfRowOutOfRange(ref row, ref col, FlexCel.Core.FlxConsts.Max_Rows, flag);
            }
        }

        internal bool get_IsRef1Invalid()
        {
            // Invalidation sets the column to -1, so a negative column means invalid.
            return (this.Ref1Col < 0);
        }

        internal bool get_IsRef2Invalid()
        {
            return (this.Ref2Col < 0);
        }

        internal bool get_IsLocked()
        {
            return ((this.Options & 8) != 0);
        }

        internal bool get_IsReadOnly()
        {
            return ((this.Options & 4) != 0);
        }

        protected override XlsRecords.BiffRecord Clone(XlsRecords.ObjectLinkInfo link)
        {
            // Every field is a value type, so the memberwise copy is fully independent.
            return (XlsRecords.RangeShiftRecord)this.MemberwiseClone();
        }

        internal override int GetDataSize()
        {
            // Fixed 16 bytes: block bounds (6), options (2) and two references (8).
            return 0x10;
        }
        internal override int GetRecordSize()
        {
            return (this.GetDataSize() + 4);
        }

        internal override void WriteTo(XlsRecords.IBinaryWriter writer, XlsRecords.RecordWriteContext context, int position)
        {
            writer.WriteKeyedPair((ushort)this.recordId, (ushort)this.GetDataSize());
            writer.WriteInt16((short)this.FirstRow);
            writer.WriteInt16((short)this.LastRow);
            writer.WriteByte((byte)this.FirstCol);
            writer.WriteByte((byte)this.LastCol);
            // The invalidation helpers can set option flags; the saved value is restored so
            // writing leaves the record unchanged.
            int savedOptions = this.Options;
            try
            {
                int ref1Row = this.Ref1Row;
                int ref1Col = this.Ref1Col;
                // Copies are checked against 0xffff rows and 0xff columns; an out-of-range
                // reference is written as 0xffff words, and its flag is included in the options
                // written below.
                this.InvalidateIfRowOutOfRange(ref ref1Row, ref ref1Col, 0xffff, 0x10);
                this.InvalidateIfColOutOfRange(ref ref1Row, ref ref1Col, 0xff, 0x10);
                int ref2Row = this.Ref2Row;
                int ref2Col = this.Ref2Col;
                this.InvalidateIfRowOutOfRange(ref ref2Row, ref ref2Col, 0xffff, 0x20);
                this.InvalidateIfColOutOfRange(ref ref2Row, ref ref2Col, 0xff, 0x20);

                writer.WriteUInt16((ushort)this.Options);
                writer.WriteUInt16((ushort)ref1Row);
                writer.WriteUInt16((ushort)ref1Col);
                writer.WriteUInt16((ushort)ref2Row);
                writer.WriteUInt16((ushort)ref2Col);
            }
            finally
            {
                this.Options = savedOptions;
            }
        }
    }

}
