using System;
using System.IO;

namespace Support
{
	/// <summary>
	/// Reads and writes blocks of bytes and little endian numbers on the streams of the xls files (compound file sectors, images).
	/// </summary>
	internal static class ImageStreamUtil
	{
		/// <summary>
		/// Reads count bytes into buffer. When the stream ends before, throws unless allowLess is true.
		/// </summary>
		internal static int ReadBytes(Stream stream, byte[] buffer, int offset, int count, bool allowLess)
		{
			int total = global::Formatting.ImageStreamUtil.ReadAllBytes(stream, buffer, offset, count);
			if (total < count && !allowLess) throw new EndOfStreamException();
			return total;
		}

		internal static void ReadExact(Stream stream, byte[] buffer, int offset, int count)
		{
			ReadBytes(stream, buffer, offset, count, false);
		}

		/// <summary>
		/// Reads the stream, up to count bytes, into buffer from offset.
		/// </summary>
		internal static int ReadToBuffer(Stream stream, byte[] buffer, int offset, int count)
		{
			return ReadBytes(stream, buffer, offset, Math.Min(count, buffer.Length - offset), true);
		}

		internal static void Write(Stream stream, byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}

		internal static void WriteByte(Stream stream, byte value)
		{
			stream.WriteByte(value);
		}

		internal static void WriteUInt32(Stream stream, uint value)
		{
			stream.Write(BitConverter.GetBytes(value), 0, 4);
		}

		/// <summary>
		/// Writes a length (a 32 bit number, little endian).
		/// </summary>
		internal static void WriteLength(Stream stream, uint length)
		{
			WriteUInt32(stream, length);
		}
	}
}
