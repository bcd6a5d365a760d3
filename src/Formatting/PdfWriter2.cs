using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Formatting
{
	/// <summary>
	/// The byte stream a PDF file is written to. Keeps the position for the cross reference table, and deflates
	/// (FlateDecode) what is written while Compress is on.
	/// </summary>
	internal class PdfWriter2
	{
		private readonly Stream output;
		private long position;
		private MemoryStream compressBuffer;

		internal PdfWriter2(Stream aOutput)
		{
			output = aOutput;
		}

		internal long Position
		{
			get { return position; }
		}

		internal bool Compress
		{
			get { return compressBuffer != null; }
			set
			{
				if (value == Compress) return;
				if (value)
				{
					compressBuffer = new MemoryStream();
					return;
				}
				byte[] data = CompressData(compressBuffer.ToArray());
				compressBuffer = null;
				Write(data);
			}
		}

		internal void Write(byte[] data)
		{
			Write(data, 0, data.Length);
		}

		internal void Write(byte[] data, int offset, int count)
		{
			if (compressBuffer != null)
			{
				compressBuffer.Write(data, offset, count);
				return;
			}
			output.Write(data, offset, count);
			position += count;
		}

		internal void Write(string s)
		{
			Write(Encoding.GetEncoding(1252).GetBytes(s));
		}

		/// <summary>
		/// Returns the data in zlib format (RFC 1950), as the FlateDecode filter reads it.
		/// </summary>
		internal static byte[] CompressData(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				ms.WriteByte(0x78);
				ms.WriteByte(0x9C);
				using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
				{
					ds.Write(data, 0, data.Length);
				}
				uint a = 1, b = 0;
				for (int i = 0; i < data.Length; i++)
				{
					a = (a + data[i]) % 65521;
					b = (b + a) % 65521;
				}
				uint adler = (b << 16) | a;
				ms.WriteByte((byte)(adler >> 24));
				ms.WriteByte((byte)(adler >> 16));
				ms.WriteByte((byte)(adler >> 8));
				ms.WriteByte((byte)adler);
				return ms.ToArray();
			}
		}
	}
}
