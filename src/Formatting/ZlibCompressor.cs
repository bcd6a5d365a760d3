using System;
using System.IO;
using System.IO.Compression;

namespace Formatting
{
	/// <summary>
	/// Compresses and uncompresses data in zlib format (deflate with the 2 byte header and the adler checksum), as PNG
	/// and the PDF FlateDecode filter keep it. Compress() starts a block that Compress(...) adds to and Close writes.
	/// </summary>
	internal sealed class ZlibCompressor : IDisposable
	{
		private MemoryStream pending;

		internal void Uncompress(byte[] data, int offset, Stream output)
		{
			using (MemoryStream input = new MemoryStream(data, offset + 2, data.Length - offset - 2))
			using (DeflateStream ds = new DeflateStream(input, CompressionMode.Decompress))
			{
				ds.CopyTo(output);
			}
		}

		internal void Compress()
		{
			pending = new MemoryStream();
		}

		internal void Compress(byte[] data, int offset, int count, Stream output)
		{
			if (pending == null) Compress();
			pending.Write(data, offset, count);
		}

		internal void Compress(byte[] data, int offset, Stream output)
		{
			Compress();
			Compress(data, offset, data.Length - offset, output);
			Close(output);
		}

		internal void Close(Stream output)
		{
			if (pending == null) return;
			byte[] result = PdfWriter2.CompressData(pending.ToArray());
			pending = null;
			output.Write(result, 0, result.Length);
		}

		public void Dispose()
		{
			pending = null;
		}
	}

	internal static class ImageStreamUtil
	{
		/// <summary>
		/// Reads count bytes, or until the stream ends.
		/// </summary>
		internal static int ReadAllBytes(Stream s, byte[] buffer, int offset, int count)
		{
			int total = 0;
			while (total < count)
			{
				int read = s.Read(buffer, offset + total, count - total);
				if (read <= 0) break;
				total += read;
			}
			return total;
		}
	}
}
