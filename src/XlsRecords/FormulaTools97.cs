/*
 * Decodes and encodes strings in the binary XLS string layout. That layout is a 1- or 2-byte
 * character count and a flags byte, then an optional rich-run count and phonetic size, then
 * characters stored as single bytes or UTF-16. ReadVariableNumber measures a string's total size
 * without decoding it, ReadXlsString decodes it and reports the same size, and ReadContinuedString
 * assembles a string whose characters spill over a chain of continuation records. The Latin-1
 * writers store one byte per char and report whether any char above 0xFF was found.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;

using System.Text;

namespace XlsRecords
{
    internal static class XlsStringCodec
    {

        /// <summary>
        /// Returns the full byte length of the string at i, header included. When useMaxLen is set,
        /// no count field is read and maxLen is the character count. For example, count byte 5 with
        /// flags 0x01 (16-bit) and no extras gives 2 + (5 &lt;&lt; 1) = 12.
        /// </summary>
        internal static long ReadVariableNumber(bool sixteenBits, byte[] data, int i, bool useMaxLen, long maxLen)
        {
            int resLen = i;
            long strLen = 0;
            if (useMaxLen) strLen = maxLen;
            else if (sixteenBits)
            {
                strLen = ByteBufferHelper.ReadUInt16(data, resLen);
                resLen += 2;
            }
            else
            {
                strLen = data[resLen];
                resLen++;
            }

            byte flags = data[resLen];
            resLen++;

            byte doubleByte = (byte)(flags & 0x1);

            long extRun = 0;
            // Each rich-text run adds 4 bytes after the characters.
            if ((flags & 0x8) == 8) //fRichSt
            {
                extRun = ByteBufferHelper.ReadUInt16(data, resLen);
                resLen += 2;
            }

            long asianPhonetic = 0;
            if ((flags & 4) == 4)//fExtSt
            {
                // The phonetic block size is added to the total as a byte count.
                asianPhonetic = ByteBufferHelper.ReadUInt32(data, resLen);
                resLen += 4;
            }
            // Shifting by doubleByte doubles the character count for 16-bit strings.
            return (resLen - i) + (strLen << doubleByte) + (extRun * 4) + asianPhonetic;
        }



        /// <summary>
        /// Stops at the first char above 0xFF and returns false, leaving the earlier bytes already
        /// written. buff needs str.Length bytes from i.
        /// </summary>
        internal static bool TryWriteLatin1(string str, byte[] buff, int i)
        {
            for (int n = 0; n < str.Length; n++)
            {
                if (str[n] <= (char)0xFF) buff[n + i] = (byte)str[n];
                else return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike TryWriteLatin1, this always writes every char. It puts '?' in place of any char
        /// above 0xFF and returns false if any char was replaced.
        /// </summary>
        internal static bool WriteLatin1WithFallback(string str, byte[] buff, int i)
        {
            bool ret = true;
            for (int n = 0; n < str.Length; n++)
            {
                if (str[n] <= (char)0xFF) buff[n + i] = (byte)str[n];
                else { buff[n + i] = (byte)'?'; ret = false; }
            }

            return ret;
        }

        internal static bool HasWideChars(string str)
        {
            for (int n = 0; n < str.Length; n++)
            {
                if (str[n] > (char)0xFF) return true;
            }

            return false;
        }


        /// <summary>
        /// Each byte becomes the char with the same code (Latin-1). length is cut back so that
        /// reading stops at the end of buff.
        /// </summary>
        internal static string ReadAnsiString(byte[] buff, int offset, int length)
        {
            if (length + offset > buff.Length) length = buff.Length - offset;
            StringBuilder sb = new StringBuilder(length);
            sb.Length = length;
            for (int n = 0; n < length; n++)
            {
                sb[n] = (char)buff[n + offset];
            }

            return sb.ToString();
        }



        /// <summary>
        /// Parses the same header as ReadVariableNumber and sets resLen to the same total size and
        /// str to the characters. Rich-run and phonetic data are counted in resLen but not read.
        /// </summary>
        internal static void ReadXlsString(bool sixteenBits, byte[] data, int i, bool useMaxLen, long maxLen, ref string str, ref long resLen)
        {
            int pos = i;
            long strLen = 0;
            if (useMaxLen) strLen = maxLen;
            else if (sixteenBits)
            {
                strLen = ByteBufferHelper.ReadUInt16(data, pos);
                pos += 2;
            }
            else
            {
                strLen = data[pos];
                pos++;
            }

            byte flags = data[pos];
            pos++;

            byte doubleByte = (byte)(flags & 0x1);

            long extRun = 0;
            if ((flags & 0x8) == 8) //fRichSt
            {
                extRun = ByteBufferHelper.ReadUInt16(data, pos);
                pos += 2;
            }

            long asianPhonetic = 0;
            if ((flags & 4) == 4)//fExtSt
            {
                asianPhonetic = ByteBufferHelper.ReadUInt32(data, pos);
                pos += 4;
            }


            resLen = (pos - i) + (strLen << doubleByte) + (extRun * 4) + asianPhonetic;

            if (doubleByte == 0)
            {
                str = ReadAnsiString(data, pos, (int)strLen);
            }
            else
            {
                // For 16-bit strings strLen counts chars, so twice as many bytes are decoded.
                str = Encoding.Unicode.GetString(data, pos, (int)strLen * 2);
            }
        }



        /// <summary>
        /// Appends characters until sb holds cch of them, so sb must contain only the part of this
        /// string read so far. When the current record is used up, the method moves to fNextRecord
        /// and starts at position 1. The first byte of that record is read as flags, and its bit 0
        /// picks 8- or 16-bit chars for that record. fromRead gets bit 0 set when a 16-bit
        /// continuation follows while its own bit 0 is clear.
        /// </summary>
        internal static void ReadContinuedString(ref BiffRecord2 node, ref int recPos, StringBuilder sb, byte defVal, ref byte fromRead,  int cch)
        {

            byte fHighByte = defVal;
            int avail = node.DataLength() - recPos;
            if (avail < 0)
            {
                ErrorHandler.ThrowException(XlsErr.ErrReadingRecord);
            }

            if (avail == 0 && cch > 0)
            {
                recPos = 1; //Skip grbit byte
                if (node.fNextRecord == null)
                {
                    ErrorHandler.ThrowException(XlsErr.ErrReadingRecord);
                }
                node = node.fNextRecord;
                fHighByte = node.fData[0];

                if ((fHighByte & 1) == 1 && (fromRead & 1) == 0)
                {
                    fromRead = (byte)(defVal | 1);
                }


                
            }
            avail = node.DataLength() - recPos;
            int bytesNeeded = 0;

            if ((fHighByte & 1) == 0) bytesNeeded = 1;
            else bytesNeeded = 2;

            // Remaining chars times char width. For example, cch 10 with 4 already read in 16-bit
            // mode needs 12 bytes.
            bytesNeeded = (cch - sb.Length) * bytesNeeded;

            int bytesOnNode;

            // Reads at most what this record still holds; the recursive call below reads the rest.
            if (bytesNeeded <= avail) bytesOnNode = bytesNeeded;
            else bytesOnNode = avail;

            if ((fHighByte & 1) == 0)
            {
                sb.Append(ReadAnsiString(node.fData, recPos, bytesOnNode));
            }
            else
            {
                sb.Append(Encoding.Unicode.GetString(node.fData, recPos, bytesOnNode));
            }

            recPos = recPos + bytesOnNode;
            
            if (bytesNeeded > avail)
            {
                ReadContinuedString(ref node, ref recPos, sb, fHighByte, ref fromRead, cch);
            }
        }

        /// <summary>
        /// With no encoding, this reads a full XLS string with its flags byte. With an encoding,
        /// the count field is followed directly by strLen bytes decoded by enc, with no flags byte.
        /// </summary>
        internal static string ReadStringWithEncoding(bool sixteenBits, byte[] data, int i, Encoding enc)
        {
            if (enc == null)
            {
                string str = "";
                long strResLen = 0;
                ReadXlsString(sixteenBits, data, i, false, 0, ref str, ref strResLen);
                return str;
            }
            int strLen;
            int resLen;
            if (sixteenBits)
            {
                strLen = ByteBufferHelper.ReadUInt16(data, i);
                resLen = i + 2;
            }
            else
            {
                strLen = data[i];
                resLen = i + 1;
            }

            return enc.GetString(data, resLen, strLen);
        }

        /// <summary>
        /// With an encoding, maxLen is the number of bytes decoded; when enc is null it is the
        /// character count passed to the XLS-string path.
        /// </summary>
        internal static string ReadStringWithEncoding(bool sixteenBits, byte[] data, int i, int maxLen, Encoding enc)
        {
            if (enc == null)
            {
                string str = "";
                long resLen = 0;
                ReadXlsString(sixteenBits, data, i, true, maxLen, ref str, ref resLen);
                return str;
            }
            return enc.GetString(data, i, maxLen);
        }
    }

}
