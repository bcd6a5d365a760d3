/*
 * Pairs a byte array with a flag saying whether those bytes are compressed.
 */
namespace XlsRecords
{
    internal class ByteBlock
    {
        internal readonly bool IsCompressed;
        internal readonly byte[] Data;

        public ByteBlock(bool iIsCompressed, byte[] iData)
        {
            IsCompressed = iIsCompressed;
            Data = iData;
        }

        internal ByteBlock Clone()
        {
            // Clone copies the bytes into a new array, so the copy and this block never share
            // data.
            byte[] img = new byte[Data.Length];
            System.Array.Copy(Data, 0, img, 0, Data.Length);
            return new ByteBlock(IsCompressed, img);
        }
    }
}
