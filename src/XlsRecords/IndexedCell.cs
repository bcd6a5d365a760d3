/*
 * Base for a cell placed by column within a row: it holds the cell's XF index, writes a record of
 * that index and the data size followed by the packed row and column, and shifts its column when
 * columns are inserted or deleted. Release, IsFormula and OffsetColumn are plain defaults for
 * subclasses.
 */
using System.Diagnostics.CodeAnalysis;
using FlexCel.Core;
using FlexCel.XlsAdapter;


namespace XlsRecords
{
    internal class IndexedCell : BiffRecord
    {
        internal ushort FormatIndex;
        internal int Column;


        internal IndexedCell(int ixfe, int col)
        {
            FormatIndex = (ushort)ixfe;
            Column = col;



        }

        internal override int GetXfIndex()
        {
            return FormatIndex;
        }

        internal virtual void Release()
        {
        }


        /// <summary>
        /// Errors report 1-based numbers: col 10 shifted by 5 with maxCols 12 gives 15, reported as
        /// 16 against 13.
        /// </summary>
        internal static void OffsetChecked(ref int col, int colShift, int maxCols, XlsErr errCode)
        {
            col += colShift;
            if (col < 0 || col > maxCols) ErrorHandler.ThrowException(errCode, col + 1, maxCols + 1);
        }

        internal virtual bool IsFormula()
        {
            return false;
        }

        /// <summary>
        /// Acts only when linkInfo.ObjectId is non-negative and equals FirstIndex. A cell at or
        /// right of range.Left in the range's rows moves by deleteColumns × ColCount, so -1 on a
        /// 3-column range moves it 3 to the left.
        /// </summary>
        internal virtual void AdjustCellReference(int row, TXlsCellRange range, int deleteRows, int deleteColumns, ObjectLinkInfo linkInfo, bool copyOnly)
        {
            if (linkInfo.ObjectId < 0 || linkInfo.FirstIndex != linkInfo.ObjectId)
                return;



            if (deleteColumns != 0)
            {
                if (Column >= range.Left && row >= range.Top && row <= range.Bottom)
                {
                    OffsetChecked(ref Column, deleteColumns * range.ColCount, FlxConsts.Max_Columns, XlsErr.ErrTooManyColumns);
                }
            }


        }

        internal virtual void OffsetColumn(TXlsCellRange range, int sourceRow, int rowShift, int columnShift, ObjectLinkInfo linkInfo)
        {
            Column += columnShift;
        }



        protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
        {
            IndexedCell clone = (IndexedCell)this.MemberwiseClone();
            return clone;
        }

        internal override int GetRecordSize()
        {
            return GetDataSize() + 4;
        }

        internal override int GetDataSize()
        {
            return 4;
        }





        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
        {
            IndexLimits.CheckRowIndex(row);
            IndexLimits.CheckColIndex(Column);
            writer.WriteKeyedPair(FormatIndex, (ushort)GetDataSize());

            // Row fills the low 16 bits and column the high 16: row 5, column 2 gives 0x00020005.
            writer.WriteUInt32((ushort)row + (((uint)(ushort)Column) << 16));
        }

        internal virtual bool CanUseShortRecord(int col)
        {
            return col <= 16383 && Column <= 255;
        }



    }
}
