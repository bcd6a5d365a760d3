using System;
using System.IO;

#pragma warning disable CS1591

namespace XlsRecords
{
    internal class BlockCache
    {
        private byte[] hlg;
        private bool hlh = false;

        private long hli = -1L;
        private SectorHeader hlj;
        private Stream hlk;

        internal BlockCache(SectorHeader pwStorage, Stream sParent)
        {
            hlj = pwStorage;
            hlk = sParent;
            hlg = new byte[hlj.hiv];
            hlh = false;
            hli = -1L;
        }

        internal void LoadBlock(long iIndex)
        {
            if (hlh) Save();

            if (iIndex == hli) return; // Already cached

            hlk.Seek(hlj.hiz(iIndex), SeekOrigin.Begin);
            hli = -1L; // Block reading errors in i/o functions
            Support.ImageStreamUtil.ReadBytes(hlk, hlg, 0, hlg.Length, false);
            hli = iIndex;
        }

        internal void Save()
        {
            if (hlh == false) return;

            hlk.Seek(hlj.hiz(hli), SeekOrigin.Begin);
            Support.ImageStreamUtil.Write(hlk, hlg, 0, hlg.Length);
            hlh = false;
        }

        internal void CopyFromBuffer(byte[] vBuf, long lDataOffset, ref long lWrite,
            long lOffset, long lCurDataLeft, long lr)
        {
            if (lCurDataLeft > (lr - lOffset)) lWrite = (lr - lOffset);
            else lWrite = lCurDataLeft;

            if (vBuf != null)
                Array.Copy(hlg, (int)lOffset, vBuf, (int)lDataOffset, (int)lWrite);
        }
    }
}
