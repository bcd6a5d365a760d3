/*
 * Holds a rectangular cell range as first and last row and column, and converts it to and from 8
 * bytes. The bytes hold four 16-bit values in the order first row, last row, first column, last
 * column. Reading and writing take an isBiff8 switch. Reading passes the last row and column
 * through IndexLimits; writing clamps to 65535 rows and 255 columns before IndexLimits checks each
 * value.
 */
using System;
using Support;

namespace XlsRecords
{
    internal class CellRangeAddress: System.ICloneable
    {
        private const int ExcelMaxRowIndex = 65535;
        private const int ExcelMaxColIndex = 255;

        internal int FirstRow;
        internal int LastRow;
        internal int FirstCol;
        internal int LastCol;
        internal bool IsNormalized;
        
        internal CellRangeAddress()
        {
        }

        /// <summary>
        /// The argument order is row, column, row, column, unlike the byte layout, which stores
        /// both rows before both columns.
        /// </summary>
        internal CellRangeAddress(int rowFirst, int colFirst, int rowLast, int colLast)
        {
            FirstRow = rowFirst;
            FirstCol = colFirst;
            LastRow = rowLast;
            LastCol = colLast;
        }

        /// <summary>
        /// The serialized size is four 2-byte fields.
        /// </summary>
        internal static int Length
        {
            get
            {
                return 8;
            }
        }

        internal void ReadFromBytes(byte[] buffer, bool isBiff8)
        {

            FirstRow = ByteBufferHelper.ReadUInt16(buffer, 0);
            LastRow = ByteBufferHelper.ReadUInt16(buffer, 2);
            FirstCol = ByteBufferHelper.ReadUInt16(buffer, 4);
            LastCol = ByteBufferHelper.ReadUInt16(buffer, 6);

            // For BIFF8 input, the last row or column goes through IndexLimits only when the
            // matching first index is below 65535 or 255.
            if (isBiff8)
            {
                if (FirstRow < 65535) LastRow = IndexLimits.GetMaxRowIndex(LastRow);
                if (FirstCol < 255) LastCol = IndexLimits.GetMaxColIndex(LastCol);
            }
        }

        internal byte[] ToBytes(bool isBiff8)
        {
            int rowTruncated = FirstRow;
            int rowLastTruncated = LastRow;
            int colTruncated = FirstCol;
            int colLastTruncated = LastCol;
			// BIFF8 output clamps each index to the row maximum of 65535 and the column maximum of
			// 255, so a last row of 1048575 is written as 65535. Other formats are only checked.
			if (isBiff8)
			{
				if (rowTruncated > ExcelMaxRowIndex) rowTruncated = ExcelMaxRowIndex;
				if (rowLastTruncated > ExcelMaxRowIndex) rowLastTruncated = ExcelMaxRowIndex;
				if (colTruncated > ExcelMaxColIndex) colTruncated = ExcelMaxColIndex;
				if (colLastTruncated > ExcelMaxColIndex) colLastTruncated = ExcelMaxColIndex;
			}
            IndexLimits.CheckRowIndex(rowTruncated);
            IndexLimits.CheckRowIndex(rowLastTruncated);
            IndexLimits.CheckColIndex(colTruncated);
            IndexLimits.CheckColIndex(colLastTruncated);

            byte[] b = new byte[Length];
            ByteBufferHelper.WriteUInt16(b, 0, rowTruncated);
            ByteBufferHelper.WriteUInt16(b, 2, rowLastTruncated);
            ByteBufferHelper.WriteUInt16(b, 4, colTruncated);
            ByteBufferHelper.WriteUInt16(b, 6, colLastTruncated);
            return b;
        }

        /// <summary>
        /// True when neither dimension spans more than one index. A reversed range, with first
        /// above last, also counts as one cell.
        /// </summary>
        internal bool IsOneCell
        {
            get
            {
                return FirstRow >= LastRow && FirstCol >= LastCol;
            }
        }

        /// <summary>
        /// MemberwiseClone copies every field, and all fields are value types, so the copy shares
        /// no state with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
