/*
 * Checks TPdfPng.GetPngInfo on two streams. The first is a 7 by 3 bitmap saved as PNG, whose
 * header width, height and bit depth must be reported. The second is a short sequence of bytes of
 * another format, for which the result must be null.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FlexCel.Pdf;
using Xunit;

namespace Program.Tests.Part3;

// GDI+ under Mono is not safe to use from parallel tests.
[Collection("System.Drawing")]
public class PdfPngTests
{
    [Fact]
    public void PngInfoReadsTheHeaderOfAPngImageAndIsNullForAnotherFormat()
    {
        using (var bmp = new Bitmap(7, 3, PixelFormat.Format32bppArgb))
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Png);
            TPngInformation info = TPdfPng.GetPngInfo(ms);
            Assert.Equal(7, info.Width);
            Assert.Equal(3, info.Height);
            // A Format32bppArgb bitmap is saved with 8 bits per channel.
            Assert.Equal(8, info.BitDepth);
        }
        using (var ms = new MemoryStream(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1 }))
        {
            Assert.Null(TPdfPng.GetPngInfo(ms));
        }
    }
}
