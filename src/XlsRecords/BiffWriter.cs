/*
 * Writes primitive values to a stream in little-endian order: single bytes, raw byte ranges,
 * 16-bit unsigned integers, and strings encoded as UTF-16. Each string is preceded by its count of
 * UTF-16 code units, stored in one byte by WriteShortString and in two bytes by
 * WriteUnicodeString.
 */
using System;
using System.Text;

namespace XlsRecords
{
    internal class BiffWriter
    {
        internal System.IO.Stream BaseStream;
        internal BiffWriter(System.IO.Stream s)
        {
            this.BaseStream = s;
        }

        internal void WriteByteValue(byte value)
        {
            BaseStream.WriteByte(value);
        }

        internal void Write(byte[] value, int index, int count)
        {
            BaseStream.Write(value, index, count);
        }

        internal void WriteUInt16(UInt16 value)
        {
            // Low byte first, so 0x1234 writes 0x34 and then 0x12.
            BaseStream.WriteByte((byte)(value & 0xff));
            BaseStream.WriteByte((byte)((value >> 8) & 0xff));
        }

        internal void WriteShortString(string value)
        {
            Byte[] data = System.Text.Encoding.Unicode.GetBytes(value);
            // The prefix is bytes / 2, the number of UTF-16 code units; for example "abc" encodes
            // to 6 bytes and gets a prefix of 3.
            BaseStream.WriteByte((byte)(data.Length / 2));
            BaseStream.Write(data, 0, data.Length);
        }


        internal void WriteUnicodeString(string value)
        {
            Byte[] data = System.Text.Encoding.Unicode.GetBytes(value);
            WriteUInt16((UInt16)(data.Length / 2));
            BaseStream.Write(data, 0, data.Length);
        }

    }
}
