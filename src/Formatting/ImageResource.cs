/*
 * Turns a System.Drawing image into a PDF image XObject, holding either the JPEG bytes copied from
 * the source stream or RGB pixels plus an optional alpha channel taken from a 32bpp ARGB redraw.
 * WriteObject uses ObjectNumber, so the resource must first be numbered by WriteReference from
 * PdfResource. WriteCommand writes the Do operator that paints it by Name. CompareTo orders images
 * by width, height and a content hash, so two images with equal data compare as equal.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// An image XObject. RGB JPEG data is kept as it is (DCTDecode) when the format is to be preserved; every other image is
	/// written as deflated RGB pixels with its alpha as a soft mask.
	/// </summary>
	internal class ImageResource : PdfResource, IComparable
	{
		private readonly int width;
		private readonly int height;
		private readonly byte[] jpegData;
		private readonly byte[] rgb;
		private readonly byte[] alpha;
		private readonly string hash;

		internal ImageResource(Image image, int id, Stream imageData, long dataLength, bool preserveFormat) : base(id, TPdfToken.ImgPrefix)
		{
			width = image.Width;
			height = image.Height;
			// The JPEG path needs all of these: preserveFormat, a stream that begins with the JPEG
			// start marker, and no gray, CMYK or YCCK color space in the GDI+ flags, because the
			// image dictionary always says DeviceRGB.
			if (preserveFormat && imageData != null && IsJpeg(imageData)
				&& (image.Flags & (int)(ImageFlags.ColorSpaceGray | ImageFlags.ColorSpaceCmyk | ImageFlags.ColorSpaceYcck)) == 0)
			{
				// A positive dataLength limits the copy to that many bytes; otherwise the whole
				// stream is taken. Position is reset because IsJpeg has moved it past the first
				// two bytes.
				jpegData = new byte[dataLength > 0 ? dataLength : imageData.Length];
				imageData.Position = 0;
				ImageStreamUtil.ReadAllBytes(imageData, jpegData, 0, jpegData.Length);
			}
			else
			{
				ReadPixels(image, out rgb, out alpha);
			}
			using (MD5 md5 = MD5.Create())
			{
				// The alpha hash is appended only when there is a mask, so an image with
				// transparency differs from the same RGB pixels drawn opaque.
				hash = Convert.ToBase64String(md5.ComputeHash(jpegData ?? rgb)) + (alpha == null ? "" : Convert.ToBase64String(md5.ComputeHash(alpha)));
			}
		}

		private static bool IsJpeg(Stream s)
		{
			if (s.Length < 3) return false;
			s.Position = 0;
			// Reads the first two bytes and leaves the stream past them.
			return s.ReadByte() == 0xFF && s.ReadByte() == 0xD8;
		}

		private static void ReadPixels(Image image, out byte[] rgb, out byte[] alpha)
		{
			int w = image.Width, h = image.Height;
			rgb = new byte[w * h * 3];
			alpha = null;
			// Redrawing into a fresh 32bpp ARGB bitmap gives any source format the same byte
			// layout.
			using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.DrawImage(image, new Rectangle(0, 0, w, h));
				}
				BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				byte[] argb = new byte[bd.Stride * h];
				System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, argb, 0, argb.Length);
				bmp.UnlockBits(bd);
				byte[] a = new byte[w * h];
				bool hasAlpha = false;
				for (int y = 0; y < h; y++)
				{
					for (int x = 0; x < w; x++)
					{
						// Rows advance by bd.Stride and pixels by 4 bytes.
						int src = y * bd.Stride + 4 * x, dst = y * w + x;
						// GDI+ keeps 32bppArgb pixels in memory as B, G, R, A, so the bytes are
						// swapped: stored bytes 10, 20, 30, 255 become RGB 30, 20, 10.
						rgb[3 * dst] = argb[src + 2];
						rgb[3 * dst + 1] = argb[src + 1];
						rgb[3 * dst + 2] = argb[src];
						a[dst] = argb[src + 3];
						if (a[dst] != 255) hasAlpha = true;
					}
				}
				// The mask is kept only if some pixel is not fully opaque; opaque images get no
				// soft mask.
				if (hasAlpha) alpha = a;
			}
		}

		internal void WriteCommand(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, Name + " " + PdfNames.GetString(TPdfToken.CommandDo));
		}

		internal void WriteObject(PdfWriter2 writer, PdfDrawContext context)
		{
			// The mask number is taken before the image is written, so the image's /SMask can
			// already point at it.
			int maskObject = alpha != null ? context.NewObjectNumber(writer) : -1;
			byte[] content = jpegData ?? PdfWriter2.CompressData(rgb);
			WriteImage(writer, context, ObjectNumber, content, jpegData != null ? "/DCTDecode" : "/FlateDecode", PdfNames.GetString(TPdfToken.DeviceRGBName), maskObject);
			// The mask is a DeviceGray image of the alpha bytes and has no mask of its own.
			if (maskObject >= 0) WriteImage(writer, context, maskObject, PdfWriter2.CompressData(alpha), "/FlateDecode", "/DeviceGray", -1);
		}

		private void WriteImage(PdfWriter2 writer, PdfDrawContext context, int objectNumber, byte[] content, string filter, string colorSpace, int maskObject)
		{
			// The offset is recorded before the "obj" line, so the cross reference entry points at
			// the start of the object.
			context.SetObjectOffset(objectNumber, writer);
			ObjectMarkers.BeginObject(writer, objectNumber);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.XObjectName));
			PdfSaveState.WriteEntry(writer, TPdfToken.SubtypeName, "/Image");
			PdfOperators.WriteLine(writer, "/Width " + PdfFormat.FormatLong(width) + " /Height " + PdfFormat.FormatLong(height));
			PdfSaveState.WriteEntry(writer, TPdfToken.ColorSpaceName, colorSpace);
			PdfOperators.WriteLine(writer, "/BitsPerComponent 8 /Filter " + filter);
			if (maskObject >= 0) PdfOperators.WriteLine(writer, "/SMask " + ObjectMarkers.GetReference(maskObject));
			PdfSaveState.WriteEntry(writer, TPdfToken.LengthName, content.Length);
			PdfSaveState.EndDictionary(writer);
			StreamMarkers.BeginStream(writer);
			writer.Write(content);
			StreamMarkers.EndStream(writer);
			ObjectMarkers.EndObject(writer);
		}

		public int CompareTo(object obj)
		{
			ImageResource other = obj as ImageResource;
			// Anything that is not an ImageResource sorts after this one.
			if (other == null) return -1;
			int result = width.CompareTo(other.width);
			if (result != 0) return result;
			result = height.CompareTo(other.height);
			if (result != 0) return result;
			return string.CompareOrdinal(hash, other.hash);
		}
	}
}
