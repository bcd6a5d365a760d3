/*
 * Turns raw image bytes into a BlipRecord. A stream is built from 16 bytes of a computed buffer
 * followed by the image payload in a form chosen by type. That stream, rewound, is handed to the
 * record together with a property block and two record headers that describe its sizes. JPEG and
 * PNG are copied whole and BMP loses its file header. Any other type is treated as a metafile: its
 * header fields are rewritten and its body is compressed.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;

using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;


namespace XlsRecords
{
	internal static class ImageObjectBuilder
	{
		internal static BlipRecord BuildImageObject(byte[] image, TXlsImgType imageType, DrawingParts shape, WorksheetParts drawing)
		{
			// The returned buffer is reused as the property block, and the writes below reach
			// offset 31, so it must be at least 32 bytes long.
			byte[] properties = RuntimeCompat.ComputeHashAt(image, 36, 2);

			using (MemoryStream ms = new MemoryStream())
			{
				ms.Write(properties, 2, 16);
				
				if (imageType == TXlsImgType.Jpeg || imageType == TXlsImgType.Png)
					WriteCompressedImage(image, imageType, ms);

				else if (imageType == TXlsImgType.Bmp)
					WriteBitmapImage(image, imageType, ms);

				else 
					WriteMetafileImage(image, imageType, ms);

				properties[0] = (byte)(int)ImageTypeMapper.GetImageFormatCode(imageType);
				properties[1] = 0x4;
				ByteBufferHelper.WriteUInt16(properties, 18, 0xFF);
				// The declared payload size is the stream length plus 8, so a 1000-byte stream
				// gives 1008; the container size set below adds the property block length to that.
				ByteBufferHelper.WriteUInt32(properties, 20, ms.Length + 8);
				ByteBufferHelper.WriteUInt32(properties, 24, 0);
				ByteBufferHelper.WriteUInt32(properties, 28, 0);
				RecordHeader2 id = new RecordHeader2();
				id.set_Id(0xF007);		//container
				id.SetRecordType(2 + ((int)ImageTypeMapper.GetImageFormatCode(imageType) << 4));
				id.SetSize(ByteBufferHelper.ReadUInt32(properties, 20) + properties.Length);		//size of container.

				BlipRecord photo = new BlipRecord(id, shape, drawing, shape.chartDrawing);
				RecordHeader2 idBlib = new RecordHeader2();
				idBlib.set_Id(ImageTypeMapper.GetImageRecordId(imageType));
				idBlib.SetRecordType((int)ImageTypeMapper.GetDefaultImageSize(imageType) << 4);
				idBlib.SetSize(ms.Length);

				// Rewound so the record reads the payload from its first byte.
				ms.Position = 0;

				photo.LoadImageData(properties, idBlib, ms);

				return photo;
			}
		}

		private static void WriteCompressedImage(byte[] image, TXlsImgType imageType, System.IO.Stream ms)
		{
			ms.WriteByte(0xFF);
			ms.Write(image, 0, image.Length);
		}

		private static void WriteBitmapImage(byte[] image, TXlsImgType imageType, System.IO.Stream ms)
		{
			//Don't write file header
			int startPos = 0;
			// When the first two bytes read as 0x4D42, the 14-byte file header is skipped, so a
			// 1014-byte file writes 1000 bytes after the marker byte.
			if (ByteBufferHelper.ReadUInt16(image, 0) == 0x4d42)
				startPos = 14;  //14 is the size of the header

			ms.WriteByte(0xFF);
			ms.Write(image, startPos, image.Length - startPos);
		}

		private static void WriteMetafileImage(byte[] image, TXlsImgType imageType, System.IO.Stream ms)
		{
			//blipSizeAfterDecompression
			byte[] buffer = BitConverter.GetBytes((uint)image.Length);
			ms.Write(buffer, 0, buffer.Length);

			//Metafile header.
			if (imageType == TXlsImgType.Wmf)
			{
				ms.Write(BitConverter.GetBytes((Int32)BitConverter.ToInt16(image, 6)), 0, 4);
				ms.Write(BitConverter.GetBytes((Int32)BitConverter.ToInt16(image, 8)), 0, 4);
				ms.Write(BitConverter.GetBytes((Int32)BitConverter.ToInt16(image, 10)), 0, 4);
				ms.Write(BitConverter.GetBytes((Int32)BitConverter.ToInt16(image, 12)), 0, 4);

				buffer = new byte[] { 0x18, 0xF0, 0xFF, 0x0, 0x18, 0xF0, 0xFF, 0x0 };
				ms.Write(buffer, 0, buffer.Length);
			}
			else
			{
				byte[] tempBuffer = new byte[16];	//emf header
				Array.Copy(image, 8, tempBuffer, 0, tempBuffer.Length); //skip cbSize and ntype
				ms.Write(tempBuffer, 0, tempBuffer.Length);

				//emfSize
				int emfWidth = BitConverter.ToInt32(image, 32) - BitConverter.ToInt32(image, 24);
				int emfHeight = BitConverter.ToInt32(image, 36) - BitConverter.ToInt32(image, 28);
				byte[] emfWidthBytes = BitConverter.GetBytes(emfWidth * 360);
				ms.Write(emfWidthBytes, 0, emfWidthBytes.Length);
				byte[] emfHeightBytes = BitConverter.GetBytes(emfHeight * 360);
				ms.Write(emfHeightBytes, 0, emfHeightBytes.Length);
			}

			//blixFill.blipFileHeader
			byte[] tempByteArr = new byte[6];
			tempByteArr[5] = 0xFE;
			byte[] blipHeaderFile = tempByteArr;
			// The header position is kept so its length can be filled in once the compressed size
			// is known.
			long posBlip = ms.Position;
			ms.Write(blipHeaderFile, 0, blipHeaderFile.Length);

			//Image
			if (imageType == TXlsImgType.Emf)
				MetafileHelper.CompressMetafile(image, ms, true);
			else
				MetafileHelper.CompressMetafile(image, ms, false);

			//update counter
			ms.Position = posBlip;
			// The stored length counts only the bytes after the 6-byte header; if compression
			// produced 500 bytes, 500 is written.
			ImageStreamUtil.WriteLength(ms, (uint)(ms.Length - posBlip - 6));
			ms.Position = ms.Length;	//Normally no image is written after. But in case it does, position at the end.
		}
	}

}
