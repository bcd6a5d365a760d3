/*
 * Reads PNG streams chunk by chunk and reshapes their pixel data for PDF output. ReadAllChunks
 * checks the signature, then ReadChunk sends each chunk to a reader that fills a shared
 * PngDecodeState with the header fields, the concatenated IDAT bytes, the palette and the
 * transparency table. For gray-with-alpha and RGBA images, ProcessAlpha then splits the
 * decompressed samples into a recompressed color stream, an 8-bit alpha stream and, when possible,
 * a 1-bit stream. GetPngInfo and IsValidPng read only the first chunk after the signature.
 * UnpackIndexedPixels separately expands palette indexes into one alpha byte per pixel using the
 * transparency table.
 */
using System;
using System.IO;
using FlexCel.Core;
using Support;
using Formatting;
using ImageStreamUtil = Formatting.ImageStreamUtil;

namespace FlexCel.Pdf
{
	/// <summary>
	/// Provides methods to inspect Png Image files.
	/// </summary>
	public static class TPdfPng
	{
		/// <summary>
		/// Flush threshold for the per-stream buffers in ProcessAlpha; the buffers are allocated
		/// slightly larger so that one more pixel still fits after the check.
		/// </summary>
		private const int DefaultImageBufferSize = 4096;
		private static readonly byte[] PNGSignature = {137, 80, 78, 71, 13, 10, 26, 10};

		/// <summary>
		/// Combines four bytes, most significant first, which is how PNG stores lengths, sizes and
		/// chunk types. Example: bytes 0, 0, 0, 13 give 13.
		/// </summary>
		internal static uint ReadUInt32BigEndian(Stream s)
		{
			return (uint)((s.ReadByte() << 24) + (s.ReadByte() << 16) + (s.ReadByte() << 8) + (s.ReadByte()));
		}

		/// <summary>
		/// Resets Position to 0, so the stream must be seekable. When it returns true, the stream
		/// is left just after the eight signature bytes, which is where ReadChunk expects the first
		/// chunk.
		/// </summary>
		internal static bool HasPngSignature(Stream aImageData)
		{
			if (aImageData.Length < 10) return false;

			aImageData.Position = 0;
			for (int i = 0; i < PNGSignature.Length; i++)
				if (PNGSignature[i] != aImageData.ReadByte()) return false; 

			return true;
		}

		/// <summary>
		/// Judges from the first chunk alone, which PNG requires to be IHDR, and accepts only
		/// non-interlaced images with at most 8 bits per sample.
		/// </summary>
		internal static bool IsValidPng(Stream aImageData)
		{
			if (!HasPngSignature(aImageData)) return false;
			PngDecodeState pngInfo = new PngDecodeState(null); 
			ReadChunk(aImageData, pngInfo);

			if (pngInfo.interlace != 0 || pngInfo.bit_depth > 8) return false;
			return true;
		}

		/// <summary>
		/// IDAT chunks are appended to info.data in file order because a single zlib stream may
		/// span several of them.
		/// </summary>
		internal static void ReadAllChunks(Stream f, PngDecodeState info)
		{
			if (!HasPngSignature(f))
				PdfMessages.ThrowException(PdfErr.ErrInvalidPngImage);

			while (f.Position < f.Length) ReadChunk(f, info);

			// Color type 4 (gray with alpha) has one color sample per pixel and type 6 (RGBA) has
			// three; that count is passed to ProcessAlpha.
			if (info.colorType == 4) ProcessAlpha(info, 1);
			if (info.colorType == 6) ProcessAlpha(info, 3);
		}

		/// <summary>
		/// Returns information about a Png stream.
		/// </summary>
		/// <param name="PngImageData">A Png stream.</param>
		/// <returns>Information about a Png stream. If the stream is not a Png image this function will return null.</returns>
		public static TPngInformation GetPngInfo(Stream PngImageData)
		{
			if (!HasPngSignature(PngImageData)) return null;
			PngDecodeState pngInfo = new PngDecodeState(null); 
			ReadChunk(PngImageData, pngInfo);
			return new TPngInformation(pngInfo);
		}

		/// <summary>
		/// A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so fewer than 12
		/// remaining bytes cannot hold one. Jumping to the end stops the loop in ReadAllChunks.
		/// </summary>
		internal static void ReadChunk(Stream f, PngDecodeState info)
		{
			if (f.Length - f.Position < 12)
			{
				f.Position = f.Length;
				return;
			}
			uint n = ReadUInt32BigEndian(f);
			PngChunkType type =(PngChunkType) ReadUInt32BigEndian(f);
			
			switch (type)
			{
					  case PngChunkType.IHDR: ReadHeaderChunk(n, f, info); break;
					  case PngChunkType.IDAT: ReadImageDataChunk(n, f, info); break;
					  case PngChunkType.PLTE: ReadPaletteChunk(n, f, info); break; 
					  case PngChunkType.tRNS: ReadTransparencyChunk(n, f, info); break;
					  // Unknown chunk types are skipped by seeking past their data.
					  default: f.Position = f.Position + n; break;
			}
			// The CRC is read only to move past it; it is not compared.
			ReadUInt32BigEndian(f); //crc
		}

		/// <summary>
		/// Reads the 13 IHDR fields in their fixed order. n is not used, so the stream must be at
		/// the start of the chunk data.
		/// </summary>
		internal static void ReadHeaderChunk(uint n, Stream f, PngDecodeState info)
		{
			info.w=ReadUInt32BigEndian(f);
			info.h=ReadUInt32BigEndian(f);
			info.bit_depth=(byte)f.ReadByte();
			info.colorType=(byte)f.ReadByte();
			info.compression=(byte)f.ReadByte();
			info.filter=(byte)f.ReadByte();
			info.interlace=(byte)f.ReadByte();
		}

		/// <summary>
		/// Copies n bytes in 4096-byte pieces into info.data; a read that returns nothing ends the
		/// copy early.
		/// </summary>
		internal static void ReadImageDataChunk(uint n, Stream f, PngDecodeState info)
		{
			const int DefaultBufferSize = 4096;
			byte[] buffer = new byte[DefaultBufferSize];
			int bytesRead;

			int bytesLeft = (int)n;
			while (bytesLeft > 0)
			{
				bytesRead = f.Read(buffer, 0, Math.Min(DefaultBufferSize, bytesLeft));
				if (bytesRead <= 0) break;
				info.data.Write(buffer, 0, bytesRead);
				bytesLeft -= bytesRead;
			}

		}

		internal static void ReadPaletteChunk(uint n, Stream f, PngDecodeState info)
		{
			info.Palette = new byte[n];
			ImageStreamUtil.ReadAllBytes(f, info.Palette, 0, (int)n);
		}

		internal static void ReadTransparencyChunk(uint n, Stream f, PngDecodeState info)
		{
			info.Transparency = new byte[n];
			ImageStreamUtil.ReadAllBytes(f, info.Transparency, 0, (int)n);
		}

		/// <summary>
		/// Decompresses the IDAT data, reading one byte per sample: nc color samples then one alpha
		/// byte per pixel, with a filter byte per row. Colors stay filtered and keep their row
		/// filter bytes, and are recompressed back into info.data. Alpha bytes with the same filter
		/// bytes go to maskStream. Because PNG filters predict each byte from the same channel of
		/// neighboring pixels, each split stream stays validly filtered. A 1-bit form goes to
		/// alphaStream.
		/// </summary>
		static private void ProcessAlpha(PngDecodeState info, byte nc)
		{
			using (ZlibCompressor iIData = new ZlibCompressor())
			{
				using (ZlibCompressor iMask = new ZlibCompressor())
				{
					using (ZlibCompressor iAlpha = new ZlibCompressor())
					{
						// genMask stays true only while every alpha is 0xFF. genAlpha turns false
						// at the first pixel whose row uses filter Up, Average or Paeth, or at any
						// alpha from 1 to 254.
						bool genMask = true;
						bool genAlpha = true;

						int width = (int)info.w;
						int hFiltered = (int)info.h;

						byte[] iByte = new byte[DefaultImageBufferSize + nc];
						byte[] mByte = new byte[DefaultImageBufferSize + 1];
						byte[] aByte = new byte[DefaultImageBufferSize + 1];

						using (MemoryStream ms = new MemoryStream())
						{
							int iBytes = 0;
							int mBytes = 0;
							int aBytes = 0;

							// Copies the compressed data out before info.data is cleared and
							// reused as the output for the color stream.
							iIData.Uncompress(info.data.ToArray(), 0, ms);
							ms.Position = 0;

							// Each compressor gets this call before its chunked Compress calls and
							// a final Close, the order followed below.
							iIData.Compress();
							iMask.Compress();
							iAlpha.Compress();
							info.data.SetLength(0);
							Stream dataStream = info.data;

							using (MemoryStream maskStream = new MemoryStream())
							using (MemoryStream alphaStream = new MemoryStream())
							{
								// Selects the next bit to fill in the current 1-bit byte, moving
								// from the most significant bit down.
								int bitMask = 0x80; //1000 0000
								for (int y = 0; y < hFiltered; y++)
								{
									// Running sum of Sub-filtered alpha deltas for this row. It
									// restarts at zero because Sub treats the pixel left of the
									// first one as zero.
									byte iByteA = 0;
									byte filterType = (byte)ms.ReadByte();

									// Buffers are flushed before writing, so none holds more than
									// DefaultImageBufferSize bytes plus one pixel.
									if (iBytes >= DefaultImageBufferSize)
									{
										iIData.Compress(iByte, 0, iBytes, dataStream);
										iBytes = 0;
									}
									if (mBytes >= DefaultImageBufferSize)
									{
										iMask.Compress(mByte, 0, mBytes, maskStream);
										mBytes = 0;
									}
									if (aBytes >= DefaultImageBufferSize)
									{
										iAlpha.Compress(aByte, 0, aBytes, alphaStream);
										aBytes = 0;
										aByte[aBytes]=0;
										bitMask = 0x80;
									}


									iByte[iBytes++] = filterType;
									mByte[mBytes++] = filterType;

									// When the previous row left a partly filled byte, the 1-bit
									// stream moves on so each row starts on a fresh byte. These
									// rows carry no filter byte.
									if (genAlpha && bitMask < 0x80)
									{
										aBytes++;
										aByte[aBytes] = 0;
										bitMask = 0x80;
									}

									for (int x = 0; x < width; x++)
									{
										if (iBytes >= DefaultImageBufferSize)
										{
											iIData.Compress(iByte, 0, iBytes, dataStream);
											iBytes = 0;
										}
										if (mBytes >= DefaultImageBufferSize)
										{
											iMask.Compress(mByte, 0, mBytes, maskStream);
											mBytes = 0;
										}
										if (aBytes >= DefaultImageBufferSize)
										{
											iAlpha.Compress(aByte, 0, aBytes, alphaStream);
											aBytes = 0;
											aByte[aBytes]=0;
											bitMask = 0x80;
										}
									
										int i;
										for (i = 0; i < nc; i++) iByte[iBytes++] = (byte)ms.ReadByte(); //Copy all the colors to the non alpha channel.
					
										byte alphaChannel = (byte)ms.ReadByte();
										mByte[mBytes++] = alphaChannel;
										if (genMask && alphaChannel != 0xFF)
											genMask = false;

										if (genAlpha)
										{
											// Sub stores each alpha as the difference from the
											// previous pixel's alpha, so adding the running sum
											// recovers it. Example: deltas 0, 255, 1 give alphas
											// 0, 255, 0.
											if (filterType == 1)//sub filter
											{
												alphaChannel = (byte)(alphaChannel + iByteA);
												iByteA = alphaChannel;
											}

											if (filterType > 1 || (alphaChannel != 0xFF && alphaChannel != 0x00)) 
												genAlpha = false;
											else 
											{
												// Alpha 0 sets the bit and alpha 255 leaves it
												// clear, because only the current bit of the
												// inverted value is kept. After eight pixels the
												// byte is full and a new zeroed byte starts.
												aByte[aBytes] |= (byte)((~alphaChannel) & bitMask);
												if (bitMask > 0x01)
													bitMask = bitMask >> 1;
												else
												{
													aBytes++;
													aByte[aBytes] = 0;
													bitMask = 0x80;
												}
											}


										} 
									}
								}
				
								if (iBytes > 0) //last bytes 
								{
									iIData.Compress(iByte, 0, iBytes, dataStream);
									iBytes = 0;
								}
								if (mBytes > 0) //last bytes 
								{
									iMask.Compress(mByte, 0, mBytes, maskStream);
									mBytes = 0;
								}
								if (aBytes > 0)//last bytes 
								{
									// A partly filled last byte has not been counted yet, so it is
									// included here.
									if (bitMask < 0x80) aBytes++; //count last byte if it was not full. 
									iAlpha.Compress(aByte, 0, aBytes, alphaStream);
									aBytes = 0;
									aByte[aBytes]=0;
								}

								iIData.Close(dataStream);
								iMask.Close(maskStream);
								iAlpha.Close(alphaStream);

								// When every alpha was 0xFF, neither stream is stored. Alpha is
								// stored only if the 1-bit form held for the whole image.
								if (!genMask)
								{
									if (genAlpha)
									{
										info.Alpha = alphaStream.ToArray();
									}
									info.Mask = maskStream.ToArray();
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Undoes PNG row filters in place over dataLength rows. The bytesPerPixel argument
		/// receives the row length including the filter byte, so subtracting it reaches the same
		/// byte one row up, and each byte's left neighbor is the byte before it. The filter byte is
		/// zeroed, which marks the row as unfiltered and makes it a zero left neighbor for the
		/// first data byte.
		/// </summary>
		static private byte[] UnFilter(byte[] a, int bytesPerPixel, int dataLength)
		{
			int pos = 0;
			for (int i = 0; i < dataLength; i++)
			{
				byte type = a[pos];
				switch (type)
				{
						case 0: /* None */
							break;
						case 1: /* Sub */
							a[pos] = 0;
							for (int j = 2; j < bytesPerPixel; j++) 
								a[pos + j] = (byte)(a[pos + j] + a[pos + j - 1]);
							break;
						case 2: /* Up */
							a[pos] = 0;
							// The first row has no row above, which counts as zero, so Up leaves
							// it unchanged.
							if (i <= 0) break;
							for (int j = 1; j < bytesPerPixel; j++) 
								a[pos + j] = (byte)(a[pos + j] + a[pos + j - bytesPerPixel]);
							break;
						case 3: /* Average */
							a[pos] = 0;
							for (int j = 1; j < bytesPerPixel; j++) 
							{
								int up;
								if (i <= 0) up = 0; else up = a[pos + j - bytesPerPixel];
						
								int left = a[pos + j - 1];
								int sum = up + left;
								// Average adds the floor of the mean of left and up. Example: left
								// 7 and up 4 add 5.
								byte avg = (byte)(sum >> 1);
								a[pos + j] = (byte)(a[pos + j] + avg);
							}
							break;
						case 4: /* Paeth */
							a[pos] = 0;
							for (int j = 1; j < bytesPerPixel; j++) 
							{
								int up;
								if (i <= 0) up = 0; else up = a[pos + j - bytesPerPixel];
								int left = a[pos + j - 1];
								int upleft; 
								if (i <= 0) upleft = 0; else upleft = a[pos + j - bytesPerPixel - 1];
								int paeth = Paeth(left, up, upleft);
								a[pos + j] = (byte)(a[pos + j] + paeth);
							}
							break;
				}
				pos += bytesPerPixel;
			}
			return a;
		}

		/// <summary>
		/// Paeth predictor: returns whichever of left (a), up (b) or upper-left (c) is closest to a
		/// + b - c, preferring a, then b, on ties. Example: a=10, b=20, c=15 gives p=15, so pa=5,
		/// pb=5, pc=0 and the result is c.
		/// </summary>
		static private int Paeth(int a, int b, int c)
		{
			int p = a + b - c;
			int pa = Math.Abs(p - a);
			int pb = Math.Abs(p - b);
			int pc = Math.Abs(p - c);

			int rv;
			if (pa <= pb && pa <= pc) rv = a;
			else if (pb <= pc) rv = b;
			else rv = c;

			return rv;
		}

		/// <summary>
		/// Inflates the zlib data, reads exactly rows * rowLength bytes and unfilters them. A
		/// dataLength of zero or less returns a two-byte zero array without decompressing.
		/// </summary>
		static private byte[] PdfFilterFlate(byte[] data, int dataLength, int rows, int rowLength)
		{
			using (ZlibCompressor d = new ZlibCompressor())
			{
				if (dataLength <= 0) return new byte[2];
				
				using (MemoryStream ms = new MemoryStream())
				{
					d.Uncompress(data, 0, ms);
					ms.Position = 0;
					byte[] a = new byte[rows * rowLength];
					ImageStreamUtil.ReadAllBytes(ms, a, 0, rows * rowLength);
					return UnFilter(a, rowLength, rows);
				}
			}
		}

		/// <summary>
		/// Turns palette indexes into one alpha byte per pixel: each index is looked up in trans,
		/// and indexes past its end count as opaque. Each output row starts with a zero byte, the
		/// PNG None filter, and the whole result is returned zlib-compressed.
		/// </summary>
		internal static byte[] UnpackIndexedPixels(byte[] data, int w, int h, byte[] trans, int bitDepth)
		{
			// Row size is one filter byte plus the packed pixel bytes, rounded up. Example: w=10
			// and bitDepth=2 give 1 + 18/8 + 1 = 4, that is three data bytes holding 12 slots, of
			// which 2 are padding.
			int wPlusFilter = 1 + (w - 1) * bitDepth / 8 + 1;
			byte[] unfiltered = PdfFilterFlate(data, w, h, wPlusFilter);

			// At 8 bits each index sits at the same offset it is written to, so the unfiltered
			// buffer is overwritten in place; each byte is read before it is replaced.
			byte[] res = (bitDepth == 8) ? unfiltered : new byte[h * (w + 1)];
			int curPos = 0;
			int curPosFilter = 1;
			// Number of pixels packed into one byte: 8 at 1 bit, 4 at 2 bits, 2 at 4 bits and 1 at
			// 8 bits.
			byte uIndexMask = (byte)(0x8 / bitDepth);
			byte[] uBitMask = new byte[8];
			byte[] uShiftMask = new byte[8];
			
			// Builds a mask and shift for each slot in a byte. For bitDepth 2 the masks are 0x03,
			// 0x0C, 0x30 and 0xC0, with shifts 0, 2, 4 and 6.
			for (int i = 0; i < bitDepth; i++) 
				uBitMask[0] |= (byte)(1 << i);
			for (int i = 1; i < uIndexMask; i++)
			{
				uBitMask[i] = (byte)(uBitMask[i-1] << bitDepth);
				uShiftMask[i] = (byte)(uShiftMask[i-1] + bitDepth);
			}

			for (int ptrY=0; ptrY < h; ptrY++) 
			{
				// maxX marks where this row's output ends, so padding bits in the last byte are
				// ignored.
				int maxX = curPosFilter + w;
				//Byte 0,0 from data is the filter mode
				for (int ptrX = 1; ptrX < wPlusFilter; ptrX++)
				{
					// Slots are read from the highest bits down because PNG packs the leftmost
					// pixel into the most significant bits. Example: 0b11100100 at 2 bits yields
					// indexes 3, 2, 1, 0.
					byte dataByte = unfiltered[curPos + ptrX];
					//Other bytes may contain more than one pixel, so we must separate.
					for (int uAct = uIndexMask - 1; uAct >= 0; uAct--)
					{
						if (curPosFilter >= maxX) break; //there may be more bits in the last byte than we want to pass to the pixel, as last byte of each line may have "padding" bits.

						byte dataByteIndex = (byte)((dataByte & uBitMask[uAct]) >> uShiftMask[uAct]);
						byte pixel = (dataByteIndex < trans.Length) ? trans[dataByteIndex] : (byte)255;	//255 means opaque, 0 means transparent.
						
						res[curPosFilter] = pixel;
						curPosFilter++;
					}
				}
				curPos += wPlusFilter;
				curPosFilter++; //leave a byte for the filter mode of the next row.
			}

			using (ZlibCompressor d = new ZlibCompressor())
			using (MemoryStream ms = new MemoryStream())
			{
				d.Compress(res, 0, ms);
				return ms.ToArray();
			}
		}
	}
}
