/*
 * Holds a number in a compact 4-byte form: either an integer shifted past two flag bits, or four
 * bytes of a double, with one flag for an integer and one for a value multiplied by 100.
 * TryEncodeRk decides whether a double fits and builds that int, and GetValue decodes it back.
 * Adjacent cells can share one multi-cell record written in opening, body and trailer parts, while
 * WriteBiff expands the value to a full double.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
    internal class RkCell : CellRecord
    {
        internal const int RkHasIntValue = 0x02; //bit 1
        internal const int RkMultBy100 = 0x01; //bit 0

        internal int RkValue;

        internal RkCell(int id, byte[] data, SharedStringTable2 strings) : base(id, data, strings)
        {
            this.RkValue = System.BitConverter.ToInt32(data, 6);
        }

        internal RkCell(int column, int xf, double num) : base(638, column, xf)
        {
            // Throws ErrInvalidRK when the double has no exact form here, instead of storing an
            // approximation.
            if (!TryEncodeRk(num, ref RkValue))
            {
                FlxMessages.ThrowException(FlxErr.ErrInvalidRK, num.ToString());
            }
        }

        internal override object GetValue(ISheetAccess sheet)
        {
            return GetValue();
        }

        internal object GetValue()
        {
            double res = 0;
            if ((this.RkValue & RkHasIntValue) == RkHasIntValue)
            {
                // The arithmetic shift drops both flags and keeps the sign; for example, RkValue
                // 4938270 gives 1234567.
                res = this.RkValue >> 2;
            }
            else
            {
                byte[] bytes = new byte[8];
                // The flag bits are cleared and the rest goes into bytes 4 to 7 of a zeroed
                // buffer, the position TryEncodeRk took them from.
                uint bits = (uint)(this.RkValue & ~0x3);
                ByteBufferHelper.WriteUInt32(bytes, 4, bits);
                res = System.BitConverter.ToDouble(bytes, 0);
            }

            if ((RkValue & RkMultBy100) == RkMultBy100) return res / 100;
            return res;
        }

        internal static bool TryEncodeRk(double value, ref int res)
        {
            // -0 equals 0, so this stores +0 and -0 encodes as plain 0.
            if (value == 0) value = 0; //-0 is 0;
            // The first pass tries the value as it is (by = 0) and the second tries it times 100
            // (by = 1); by is also the flag added to the result.
            for (byte by = 0; by < 2; by++)
            {
                double scaled = value * (1 + 99 * by);
                if (Double.IsInfinity(scaled) || Double.IsNaN(scaled) || scaled / (1 + 99 * by) != value) return false; //an RK keeps the scaled value: x100 must read back as the value
                byte[] bytes = BitConverter.GetBytes(scaled);
                // The float form needs the first four bytes to be zero and the two low bits of
                // byte 4 clear; for example, 1.5 gives 0x3FF80000.
                if ((uint)ByteBufferHelper.ReadUInt32(bytes, 0) == 0 && (bytes[4] & 3) == 0)
                {
                    bytes[4] += by;
                    res = BitConverter.ToInt32(bytes, 4);
                    return true;
                }

                // This is 2^29 - 1, so an integer from -2^29 to 2^29 - 1 still fits in 32 bits
                // after the shift by 2.
                long lmax = 536870911;
                if (Math.Floor(scaled) == scaled && scaled <= lmax && scaled >= -lmax - 1)
                {
                    // The integer form adds the x100 flag and the integer flag 2; for example,
                    // 1234567 gives 4938270.
                    res = (Convert.ToInt32(scaled) << 2) + by + 2;
                    return true;
                }
            }
            return false;
        }

        internal static bool IsEncodable(double value)
        {
            int dum = 0;
            return TryEncodeRk(value, ref dum);
        }

        protected override BiffRecord Clone(ObjectLinkInfo link)
        {
            RkCell copy = (RkCell)base.Clone(link);
            copy.RkValue = RkValue;
            return copy;
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
        {
            base.WriteTo(writer, context, row);
            writer.WriteUInt32(RkValue);
        }

        internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper workbook)
        {
            base.WriteBiff(writer, row, workbook);
            if (!CanWriteBiff(row)) return;

            writer.WriteByteValue(0x3);
            writer.WriteUInt16((UInt16)row);
            writer.WriteByteValue((Byte)this.ColumnIndex);
            writer.WriteUInt16(workbook.ClampSheetIndex(this.XfIndex));
            // BIFF output always carries the decoded 8-byte double.
            double num = (double)GetValue();
            writer.Write(System.BitConverter.GetBytes(num), 0, 8);
        }

        internal override int GetDataLength()
        {
            return base.GetDataLength() + 4;
        }

        internal override bool IsContiguousWith(CellRecord other, int lastColumn)
        {
            RkCell next = other as RkCell; return next != null && next.ColumnIndex == this.ColumnIndex + 1 && (next.ColumnIndex <= lastColumn);
        }

        internal override void WriteMulRk(IBinaryWriter writer, RecordWriteContext context, int row, int totalSize)
        {
            writer.WriteKeyedPair(0xbd, (UInt16)(totalSize - 4));
            writer.WriteUInt32((UInt16)row + ((uint)(UInt16)this.ColumnIndex << 16));
            writer.WriteUInt16(context.GetBiffXf(this.XfIndex));
            writer.WriteUInt32(RkValue);
        }

        internal override void WriteRkBody(IBinaryWriter writer, RecordWriteContext context)
        {
            writer.WriteUInt16(context.GetBiffXf(this.XfIndex));
            writer.WriteUInt32(RkValue);
        }

        internal override void WriteTrailer(IBinaryWriter writer, RecordWriteContext context)
        {
            writer.WriteUInt16(context.GetBiffXf(this.XfIndex));
            // The trailer holds the xf, the value and the column, 2 + 4 + 2 bytes, matching
            // GetTrailerSize.
            writer.Write(System.BitConverter.GetBytes(RkValue), 4);
            writer.WriteUInt16((UInt16)this.ColumnIndex);
        }

        internal override int GetStandaloneRecordSize()
        {
            return GetRecordSize();
        }

        internal override int GetHeaderSize()
        {
            return 6;
        }

        internal override int GetTrailerSize()
        {
            return 8;
        }

        internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool extra)
        {
            writer.WriteElement("v", (double)GetValue());
        }
    }
}
