/*
 * Saves a small workbook to xlsx and rewrites its zip package, either with another compression
 * level or with one part replaced. It checks that uncompressed parts read back, and that a non-zip
 * stream and a broken root relationships part both make Open throw a FlexCelException.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part2;

public class PackageTests
{
    /// <summary>
    /// Copies every entry of xlsx into a new archive at the given level, and the entry whose name
    /// equals replaced gets content as UTF-8 instead. With replaced null no name matches, so all
    /// entries are copied unchanged.
    /// </summary>
    private static MemoryStream Repack(MemoryStream xlsx, CompressionLevel level, string replaced, string content)
    {
        MemoryStream result = new MemoryStream();
        using (ZipArchive source = new ZipArchive(new MemoryStream(xlsx.ToArray()), ZipArchiveMode.Read))
        using (ZipArchive target = new ZipArchive(result, ZipArchiveMode.Create, true))
        {
            foreach (ZipArchiveEntry e in source.Entries)
            {
                using (Stream from = e.FullName == replaced ? new MemoryStream(Encoding.UTF8.GetBytes(content)) : e.Open(), to = target.CreateEntry(e.FullName, level).Open()) from.CopyTo(to);
            }
        }
        // Rewinds so that Open reads from the first byte.
        result.Position = 0;
        return result;
    }

    [Fact]
    public void PackagesWithStoredPartsReadBackAndBrokenOnesGiveTheReadersErrors()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "stored");
        xls.SetCellValue(2, 1, 7.0);
        MemoryStream saved = new MemoryStream();
        xls.Save(saved, TFileFormats.Xlsx);

        XlsFile back = new XlsFile(true);
        back.Open(Repack(saved, CompressionLevel.NoCompression, null, null));
        Assert.Equal("stored", back.GetCellValue(1, 1));
        Assert.Equal(7.0, back.GetCellValue(2, 1));

        // Starting with the letters PK is not enough, because the rest of the stream is no zip
        // archive.
        Assert.ThrowsAny<FlexCelException>(() => new XlsFile(true).Open(new MemoryStream(Encoding.ASCII.GetBytes("PK this is no zip at all"))));
        // The root relationships part is swapped for an element with no relationships, so the
        // package no longer leads to a workbook.
        Assert.ThrowsAny<FlexCelException>(() => new XlsFile(true).Open(Repack(saved, CompressionLevel.Optimal, "_rels/.rels", "<Other/>")));
    }
}
