using System;
using System.IO;

namespace FlexCel.Pdf
{
	/// <summary>
	/// What TPdfPng reads from the chunks of a PNG file.
	/// </summary>
	internal class PngDecodeState
	{
		internal uint w;
		internal uint h;
		internal byte bit_depth;
		internal byte colorType;
		internal byte compression;
		internal byte filter;
		internal byte interlace;
		internal MemoryStream data;
		internal byte[] Palette;
		internal byte[] Transparency;
		internal byte[] Alpha;
		internal byte[] Mask;

		internal PngDecodeState(MemoryStream aData)
		{
			data = aData ?? new MemoryStream();
		}
	}

	/// <summary>
	/// The chunk types TPdfPng reads, as the 4 bytes of their name read big endian.
	/// </summary>
	internal enum PngChunkType : uint
	{
		IHDR = 0x49484452,
		IDAT = 0x49444154,
		PLTE = 0x504C5445,
		tRNS = 0x74524E53
	}

	/// <summary>
	/// Information about a PNG image.
	/// </summary>
	public class TPngInformation
	{
		private readonly int width;
		private readonly int height;
		private readonly int bitDepth;
		private readonly int colorType;
		private readonly int compressionMethod;

		internal TPngInformation(PngDecodeState info)
		{
			width = (int)info.w;
			height = (int)info.h;
			bitDepth = info.bit_depth;
			colorType = info.colorType;
			compressionMethod = info.compression;
		}

		/// <summary>Width of the image in pixels.</summary>
		public int Width { get { return width; } }
		/// <summary>Height of the image in pixels.</summary>
		public int Height { get { return height; } }
		/// <summary>Bits per sample or palette index.</summary>
		public int BitDepth { get { return bitDepth; } }
		/// <summary>PNG color type (0 gray, 2 RGB, 3 palette, 4 gray and alpha, 6 RGB and alpha).</summary>
		public int ColorType { get { return colorType; } }
		/// <summary>Compression method.</summary>
		public int CompressionMethod { get { return compressionMethod; } }
	}
}
