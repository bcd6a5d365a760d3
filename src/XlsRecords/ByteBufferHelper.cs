/*
 * Reads and writes little-endian 16- and 32-bit values in byte arrays, shifts stored row numbers
 * with range checks, copies bytes that span a chain of linked BIFF records, and compares byte
 * arrays. All methods are stateless. The byte-array methods index directly, so callers must pass
 * offsets that leave enough bytes, or the runtime throws IndexOutOfRangeException. Range failures
 * go through ErrorHandler.ThrowException with 1-based values.
 */
using System;

using FlexCel.Core;
using FlexCel.XlsAdapter;


namespace XlsRecords
{
    internal static class ByteBufferHelper
    {
        internal static void AddWordChecked(byte[] data, int i, int newRow, int lastRow, XlsErr defaultXlsErr)
        {
            // Adds the offset to the 16-bit value stored at i. For example, stored 10 with newRow
            // -3 gives 7. A result below 0 or above lastRow throws, reporting both numbers
            // 1-based.
            int row = ReadUInt16(data, i) + newRow;
            if (row < 0 || row > lastRow) ErrorHandler.ThrowException(defaultXlsErr, row + 1, lastRow + 1);
            WriteUInt16(data, i, (ushort)row);
        }

        internal static void AddIntChecked(ref int lastUsedRow, int addr, int maxRows, XlsErr defaultXlsErr)
        {
            // lastUsedRow is updated only when the sum lies in 0..maxRows; otherwise the exception
            // is raised before the assignment.
            long row = lastUsedRow + addr;
            if (row < 0 || row > maxRows) ErrorHandler.ThrowException(defaultXlsErr, row + 1, maxRows + 1);
            lastUsedRow = (int)row;
        }

        /// <summary>
        /// No range check here; WriteUInt32 writes back only the low 32 bits of the sum.
        /// </summary>
        internal static void AddLongAt(byte[] data, int i, long newRow)
        {
            long row = ReadUInt32(data, i) + newRow;
            WriteUInt32(data, i, row);
        }

        internal static int ReadUInt16(byte[] data, int i)
        {
            // Low byte first: bytes 0x34, 0x12 read as 0x1234.
            return data[i] + (data[i + 1] << 8);
        }

        internal static void WriteUInt16(byte[] data, int i, int val)
        {
            data[i] = (byte)val;
            data[i + 1] = (byte)(val >> 8);
        }


        internal static long ReadUInt32(byte[] data, int i)
        {
            // The int sum turns negative when the top byte is 0x80 or more. Masking with
            // 0xFFFFFFFF as a long gives the unsigned value, so FF FF FF FF reads as 4294967295
            // rather than -1.
            return (data[i] + (data[i + 1] << 8) + (data[i + 2] << 16) + (data[i + 3] << 24)) & 0xFFFFFFFF;
        }


        internal static int ReadInt32(byte[] data, int i)
        {
            // Same layout as ReadUInt32 but keeps the sign, so FF FF FF FF reads as -1.
            return data[i] + (data[i + 1] << 8) + (data[i + 2] << 16) + (data[i + 3] << 24);
        }

        internal static void WriteUInt32(byte[] data, int i, long val)
        {
            // Only the low 32 bits of val are stored, least significant byte first.
            data[i] = (byte)val;
            data[i + 1] = (byte)(val >> 8);
            data[i + 2] = (byte)(val >> 16);
            data[i + 3] = (byte)(val >> 24);
        }

        /// <summary>
        /// Returns val + add pinned to the limits. With val 5, add 10 and lastAllowed 12 it gives
        /// 12; with val 5, add -10 and firstAllowed 0 it gives 0. The upper bound is tested first,
        /// so it wins if the limits overlap.
        /// </summary>
        internal static int ClampOffset(int val, int add, int lastAllowed, int firstAllowed)
        {
            if ((add + val > lastAllowed)) val = lastAllowed;
            else if ((add + val < firstAllowed)) val = firstAllowed;
            else val += add;
            return val;
        }

        internal static int BitFlag(bool b, int value)
        {
            // For example, BitFlag(true, 3) is 8, and false always gives 0.
            return b ? (1 << value) : 0;
        }


        /// <summary>
        /// Copies count bytes starting at recPos in node, moving on to fNextRecord at position 0
        /// whenever the current record's data runs out. On return, node and recPos point just past
        /// the last byte read, so a following call continues from there. A null buffer only
        /// advances the position. A missing next record, or recPos beyond the data, throws
        /// ErrReadingRecord.
        /// </summary>
        internal static void CopyRecordChain(ref BiffRecord2 node, ref int recPos, byte[] buffer, int off, int count)
        {
            int buffOff = off;
            int restOfRec = 0;
            do
            {
                restOfRec = node.DataLength() - recPos;
                if (restOfRec < 0) ErrorHandler.ThrowException(XlsErr.ErrReadingRecord);
                if (restOfRec == 0 && count > 0)
                {
                    recPos = 0;
                    node = node.fNextRecord;
                    if (node == null) ErrorHandler.ThrowException(XlsErr.ErrReadingRecord);
                }
                // Recomputed because node may just have switched to the next record.
                restOfRec = node.DataLength() - recPos;

                int toRead = Math.Min(count, restOfRec);

                if (buffer != null) Array.Copy(node.fData, recPos, buffer, buffOff, toRead);

                recPos += toRead;
                buffOff += toRead;
                count -= toRead;
            } while (count > 0);
        }

        internal static void CopyRecordChain(ref BiffRecord2 node, ref int recPos, byte[] buffer)
        {
            // buffer must be non-null here, since its length sets how many bytes are read.
            CopyRecordChain(ref node, ref recPos, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// A null array and an empty array count as equal; otherwise the lengths and then every
        /// byte must match.
        /// </summary>
        internal static bool BytesEqual(byte[] x, byte[] y)
        {
            if (x == null)
            {
                if (y == null || y.Length == 0) return true;
                return false;
            }

            if (y == null)
            {
                if (x.Length == 0) return true;
                return false;
            }

            if (x.Length != y.Length) return false;

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i]) return false;
            }

            return true;
        }

        internal static bool BytesEqualAt(byte[] x, byte[] y, int offset)
        {
            // Compares x against y starting at offset; y must hold at least offset + x.Length
            // bytes.
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i + offset]) return false;
            }

            return true;
        }

        /// <summary>
        /// Orders the shorter array first, then by the first differing byte as an unsigned value.
        /// Null sorts like an empty array, so null against {1} returns -1.
        /// </summary>
        internal static int CompareBytes(byte[] x, byte[] y)
        {
            if (x == null)
            {
                if (y == null || y.Length == 0) return 0;
                return -1;
            }

            if (y == null)
            {
                if (x.Length == 0) return 0;
                return 1;
            }


            int ct = x.Length;
            int result = ct.CompareTo(y.Length);
            if (result != 0) return result;

            for (int i = 0; i < x.Length; i++)
            {
                result = x[i].CompareTo(y[i]);
                if (result != 0) return result;
            }
            return 0;
        }


        /// <summary>
        /// bits[0] becomes the lowest bit, so {true, false, true} gives 5.
        /// </summary>
        internal static int BoolsToBits(bool[] bits)
        {
            int retVal = 0;
            int pow = 1;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i]) retVal |= pow;
                pow <<= 1;
            }

            return retVal;
        }
    }

}
