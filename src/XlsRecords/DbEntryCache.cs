/*
 * Keeps one block of the stream in memory at a time, sized by the header's BlockSize and located
 * through its BlockOffset. A buffer flagged as modified is written back before another block is
 * loaded. Callers load a block with LoadBlock and then copy out of it with CopyFromBuffer.
 */
using System;
using System.IO;

#pragma warning disable CS1591

namespace XlsRecords
{
    internal class BlockCache
    {
        private byte[] buffer;
        private bool modified = false;

        private long cachedIndex = -1L;
        private SectorHeader header;
        private Stream stream;

        internal BlockCache(SectorHeader pwStorage, Stream sParent)
        {
            header = pwStorage;
            stream = sParent;
            buffer = new byte[header.BlockSize];
            modified = false;
            cachedIndex = -1L;
        }

        internal void LoadBlock(long iIndex)
        {
            if (modified) Save();

            if (iIndex == cachedIndex) return; // Already cached

            stream.Seek(header.BlockOffset(iIndex), SeekOrigin.Begin);
            // The index is reset before reading, so a read that throws leaves no block marked as
            // cached, and the next load reads it again.
            cachedIndex = -1L; // Block reading errors in i/o functions
            Support.ImageStreamUtil.ReadBytes(stream, buffer, 0, buffer.Length, false);
            cachedIndex = iIndex;
        }

        internal void Save()
        {
            if (modified == false) return;

            stream.Seek(header.BlockOffset(cachedIndex), SeekOrigin.Begin);
            Support.ImageStreamUtil.Write(stream, buffer, 0, buffer.Length);
            modified = false;
        }

        internal void CopyFromBuffer(byte[] vBuf, long lDataOffset, ref long lWrite,
            long lOffset, long lCurDataLeft, long lr)
        {
            // The count is the smaller of the data still wanted and the bytes from lOffset up to
            // lr: with lr 512, lOffset 500 and 100 left, it is 12. A null vBuf returns only the
            // count.
            if (lCurDataLeft > (lr - lOffset)) lWrite = (lr - lOffset);
            else lWrite = lCurDataLeft;

            if (vBuf != null)
                Array.Copy(buffer, (int)lOffset, vBuf, (int)lDataOffset, (int)lWrite);
        }
    }
}
