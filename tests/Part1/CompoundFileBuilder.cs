/*
 * Lays out a small compound file in one byte array: a 512-byte header, three sectors for the FAT,
 * the directory and the mini FAT, then the mini stream padded to whole 512-byte sectors. Streams
 * are stored back to back in 64-byte mini sectors, and the directory links them as a right-sibling
 * chain under the root entry.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Program.Tests.Part1;

/// <summary>
/// Writes an OLE compound file as Office does for small files: sector 0 FAT, 1 directory, 2 mini FAT, then the mini stream
/// with the streams in it (each under 4096 bytes), siblings in name order.
/// </summary>
internal static class CompoundFileBuilder
{
    internal static byte[] Build(Tuple<string, byte[]>[] streams)
    {
        int totalMini = 0;
        foreach (var st in streams) totalMini += (st.Item2.Length + 63) / 64;
        // For streams of 200 and 700 bytes, totalMini is 4 + 11 = 15 mini sectors (960 bytes),
        // which take miniSectors = 2 and a file of 512 * 6 bytes.
        int miniSectors = (totalMini * 64 + 511) / 512;
        // One directory sector holds the root and three more entries, and the single mini FAT
        // sector holds 128 entries.
        Assert.True(streams.Length <= 3 && totalMini <= 128);
        byte[] file = new byte[512 * (4 + miniSectors)];
        BinaryWriter w = new BinaryWriter(new MemoryStream(file));
        w.Write(0xE11AB1A1E011CFD0UL); w.Write(new byte[16]); w.Write((ushort)0x3E); w.Write((ushort)3); w.Write((ushort)0xFFFE); w.Write((ushort)9); w.Write((ushort)6);
        w.Write(new byte[6]); w.Write(0); w.Write(1); w.Write(1); w.Write(0); w.Write(4096); w.Write(2); w.Write(1); w.Write(-2); w.Write(0); w.Write(0);
        for (int i = 1; i < 109; i++) w.Write(-1);
        w.Write(-3); w.Write(-2); w.Write(-2);
        // FAT entries for sector 3 onward: each mini stream sector points at the next one, the
        // last gets -2, and the rest are -1.
        for (int i = 0; i < 128 - 3; i++) w.Write(i < miniSectors ? (i == miniSectors - 1 ? -2 : 4 + i) : -1);
        Entry(w, "Root Entry", 5, -1, 1, 3, miniSectors * 512);
        int start = 0;
        for (int i = 0; i < 3; i++)
        {
            if (i >= streams.Length) { Entry(w, "", 0, -1, -1, 0, 0); continue; }
            Entry(w, streams[i].Item1, 2, i + 1 < streams.Length ? i + 2 : -1, -1, start, streams[i].Item2.Length);
            start += (streams[i].Item2.Length + 63) / 64;
        }
        start = 0;
        int[] miniFat = new int[128];
        for (int i = 0; i < 128; i++) miniFat[i] = -1;
        foreach (var st in streams)
        {
            int n = (st.Item2.Length + 63) / 64;
            for (int k = 0; k < n; k++) miniFat[start + k] = k == n - 1 ? -2 : start + k + 1;
            start += n;
        }
        foreach (int m in miniFat) w.Write(m);
        foreach (var st in streams) { w.Write(st.Item2); w.Write(new byte[(64 - st.Item2.Length % 64) % 64]); }
        return file;
    }

    private static void Entry(BinaryWriter w, string name, byte type, int right, int child, int start, int size)
    {
        byte[] n = Encoding.Unicode.GetBytes(name);
        w.Write(n); w.Write(new byte[64 - n.Length]); w.Write((ushort)(name.Length == 0 ? 0 : n.Length + 2)); w.Write(type); w.Write((byte)1);
        w.Write(-1); w.Write(right); w.Write(child); w.Write(new byte[36]); w.Write(start); w.Write(size); w.Write(0);
    }
}
