using System;
using System.IO;
using Formatting;

namespace XlsRecords
{
	/// <summary>
	/// Metafiles (WMF, EMF) in the blips of the drawing group: compressed with zlib, a WMF without its placeable header.
	/// </summary>
	internal static class MetafileHelper
	{
		private const uint PlaceableKey = 0x9AC6CDD7;
		private const int PlaceableSize = 22;
		private const int HeaderSize = 34;

		/// <summary>
		/// Writes the metafile of a blip, from its metafile header at offset.
		/// </summary>
		internal static void WriteMetafile(byte[] pic, int offset, Stream output, bool isEmf)
		{
			if (!isEmf)
			{
				int left = BitConverter.ToInt32(pic, offset + 4);
				int top = BitConverter.ToInt32(pic, offset + 8);
				int right = BitConverter.ToInt32(pic, offset + 12);
				int bottom = BitConverter.ToInt32(pic, offset + 16);
				int emuWidth = BitConverter.ToInt32(pic, offset + 20);
				int inch = 1440;
				if (emuWidth > 0 && right > left) inch = (int)Math.Round((right - left) * 914400.0 / emuWidth);
				if (inch <= 0 || inch > 0x7FFF) inch = 1440;

				byte[] header = new byte[PlaceableSize];
				ByteBufferHelper.WriteUInt32(header, 0, PlaceableKey);
				ByteBufferHelper.WriteUInt16(header, 6, left & 0xFFFF);
				ByteBufferHelper.WriteUInt16(header, 8, top & 0xFFFF);
				ByteBufferHelper.WriteUInt16(header, 10, right & 0xFFFF);
				ByteBufferHelper.WriteUInt16(header, 12, bottom & 0xFFFF);
				ByteBufferHelper.WriteUInt16(header, 14, inch);
				int checksum = 0;
				for (int i = 0; i < 20; i += 2) checksum ^= ByteBufferHelper.ReadUInt16(header, i);
				ByteBufferHelper.WriteUInt16(header, 20, checksum);
				output.Write(header, 0, header.Length);
			}

			int dataStart = offset + HeaderSize;
			if (pic[offset + 32] == 0)
			{
				using (ZlibCompressor zlib = new ZlibCompressor())
				{
					zlib.Uncompress(pic, dataStart, output);
				}
			}
			else
			{
				output.Write(pic, dataStart, pic.Length - dataStart);
			}
		}

		/// <summary>
		/// Writes the metafile compressed as a blip keeps it.
		/// </summary>
		internal static void CompressMetafile(byte[] image, Stream output, bool isEmf)
		{
			int start = 0;
			if (!isEmf && image.Length >= PlaceableSize && BitConverter.ToUInt32(image, 0) == PlaceableKey) start = PlaceableSize;
			using (ZlibCompressor zlib = new ZlibCompressor())
			{
				zlib.Compress(image, start, output);
			}
		}
	}
}
