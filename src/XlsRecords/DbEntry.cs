/*
 * Reads and writes fixed-layout 128-byte directory entries stored in byte arrays. Each static
 * accessor takes the array and the entry's starting offset, so it can work on an entry anywhere in
 * a larger buffer; the instance methods apply the same accessors at offset 0 of one record's own
 * Data. The layout is a UTF-16 name from byte 0, its length code at 64, kind at 66, color at 67,
 * three 32-bit indexes at 68, 72 and 76, and little-endian unsigned 32-bit size and link at 116
 * and 120. NodeRecord keeps the link in ChainPointer between construction and Save.
 */
using System;
using System.IO;

#pragma warning disable CS1591

namespace XlsRecords
{
    internal class NodeRecord
    {
        internal byte[] Data;
        internal long ChainPointer;

        internal NodeRecord(byte[] h)
        {
            Data = h;
            // The link is read from the bytes only once, here, and after that it lives in
            // ChainPointer.
            ChainPointer = Link();
        }

        internal void Save(Stream s)
        {
            // ChainPointer is copied into the bytes just before writing, so any value set earlier
            // with Link(value) is replaced by the field on save.
            Link(ChainPointer);
            Support.ImageStreamUtil.Write(s, Data, 0, Data.Length);
        }

        internal static int GetNameLength(byte[] pb, int cbOfs)
        {
            // The stored value counts two bytes beyond the name, so 10 gives 8 bytes, or four
            // UTF-16 characters. Any value below 2 or above 64 yields 0, and GetName then returns
            // an empty string.
            int iSize = pb[64 + cbOfs];
            if ((iSize < 2) || (iSize > 64)) return 0;
            return (iSize - 2);
        }

        internal static string GetName(byte[] pb, int cbOfs)
        {
            return System.Text.Encoding.Unicode.GetString(pb,
                cbOfs, GetNameLength(pb, cbOfs));
        }

        internal static ObjectKind GetKind(byte[] pb, int cbOfs)
        {
            return (ObjectKind)pb[66 + cbOfs];
        }

        internal static long GetDataSize(byte[] pb, int cbOfs)
        {
            // The shifts run in int, so a top byte of 0x80 or more makes the sum negative, and it
            // sign-extends when widened to long. The mask restores the unsigned value: bytes 00 00
            // 00 80 give 2147483648.
            long lID = pb[116 + cbOfs] + (pb[117 + cbOfs] << 8) +
                (pb[118 + cbOfs] << 16) + (pb[119 + cbOfs] << 24);
            return (lID & 0xFFFFFFFFL);
        }

        internal static void SetDataSize(byte[] pb, int cbOfs, long lSize)
        {
            int cb = 116 + cbOfs;
            // Stores the value least significant byte first, keeping only its low 32 bits; any
            // higher bits are dropped.
            pb[cb] = (byte)lSize; pb[cb + 1] = (byte)(lSize >> 8);
            pb[cb + 2] = (byte)(lSize >> 16); pb[cb + 3] = (byte)(lSize >> 24);
        }

        internal static long GetLink(byte[] pb, int cbOfs)
        {
            long lID = pb[120 + cbOfs] + (pb[121 + cbOfs] << 8) +
                (pb[122 + cbOfs] << 16) + (pb[123 + cbOfs] << 24);
            return (lID & 0xFFFFFFFFL);
        }

        internal static void SetLink(byte[] pb, int cbOfs, long lID)
        {
            int cb = 120 + cbOfs;
            pb[cb] = (byte)lID; pb[cb + 1] = (byte)(lID >> 8);
            pb[cb + 2] = (byte)(lID >> 16); pb[cb + 3] = (byte)(lID >> 24);
        }

        internal static void Clear(byte[] pb, int cbOfs)
        {
            // Resets the whole 128-byte entry: name, length code, kind and color become zero, the
            // three indexes become all-ones, and bytes 80 to 127, including size and link, become
            // zero.
            Array.Clear(pb, cbOfs, 68);
            ByteBufferHelper.WriteUInt32(pb, cbOfs + 68, unchecked((int)0xFFFFFFFF));
            ByteBufferHelper.WriteUInt32(pb, cbOfs + 72, unchecked((int)0xFFFFFFFF));
            ByteBufferHelper.WriteUInt32(pb, cbOfs + 76, unchecked((int)0xFFFFFFFF));
            Array.Clear(pb, cbOfs + 80, 48);
        }

        internal static int GetFirstIndex(byte[] pb, int cbOfs)
        {
            return ByteBufferHelper.ReadInt32(pb, 68 + cbOfs);
        }

        internal static void SetFirstIndex(byte[] pb, int cbOfs, int cbTime)
        {
            ByteBufferHelper.WriteUInt32(pb, 68 + cbOfs, cbTime);
        }

        internal static int GetSecondIndex(byte[] pb, int cbOfs)
        {
            return ByteBufferHelper.ReadInt32(pb, 72 + cbOfs);
        }

        internal static void SetSecondIndex(byte[] pb, int cbOfs, int cbTime)
        {
            ByteBufferHelper.WriteUInt32(pb, 72 + cbOfs, cbTime);
        }

        internal static int GetThirdIndex(byte[] pb, int cbOfs)
        {
            return ByteBufferHelper.ReadInt32(pb, 76 + cbOfs);
        }

        internal static void SetThirdIndex(byte[] pb, int cbOfs, int cbTime)
        {
            ByteBufferHelper.WriteUInt32(pb, 76 + cbOfs, cbTime);
        }

        internal static HorizontalKind GetColor(byte[] pb, int cbOfs)
        {
            return (HorizontalKind)pb[67 + cbOfs];
        }

        internal static void SetColor(byte[] pb, int cbOfs, HorizontalKind bgColor)
        {
            pb[67 + cbOfs] = (byte)bgColor;
        }

        internal ObjectKind Kind() { return GetKind(Data, 0); }

        internal long DataSize() { return GetDataSize(Data, 0); }
        internal void DataSize(long value) { SetDataSize(Data, 0, value); }

        internal long Link() { return GetLink(Data, 0); }
        internal void Link(long value) { SetLink(Data, 0, value); }

        internal void FirstIndex(int value) { SetFirstIndex(Data, 0, value); }

        internal void SecondIndex(int value) { SetSecondIndex(Data, 0, value); }

        internal int ThirdIndex() { return GetThirdIndex(Data, 0); }
        internal void ThirdIndex(int value) { SetThirdIndex(Data, 0, value); }
    }
}
