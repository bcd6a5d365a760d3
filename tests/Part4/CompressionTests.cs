/*
 * Checks that Compress shrinks a repetitive string, that Decompress restores it when decoded with
 * Encoding.Default, and that Decompress returns null for an empty array.
 */
using System.Text;
using WELRODOR.Utils;
using Xunit;

namespace Program.Tests.Part4;

public class CompressionTests
{
    [Fact]
    public void CompressedTextDecompressesToTheSameText()
    {
        string text = string.Join(";", System.Linq.Enumerable.Repeat("session 42 closed", 50));
        byte[] packed = Compression.Compress(text);
        Assert.True(packed.Length < text.Length);
        Assert.Equal(text, Encoding.Default.GetString(Compression.Decompress(packed)));
        Assert.Null(Compression.Decompress(new byte[0]));
    }
}
