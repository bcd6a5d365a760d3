/*
 * Makes recolored copies of images with GDI+ color matrices, a near-binary threshold and a
 * grayscale conversion. Both are drawn onto a new 32-bit premultiplied ARGB bitmap at the
 * library's image resolution, and the caller owns the returned bitmap.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;
using FlexCel.Core;

namespace App.Spreadsheets {
	internal static class ImageFilters {
		
#nullable disable
		public static Image ApplyThreshold(Image image) {
			float threshold = -0.5f;
			float contrast = 100000f;
			// Each channel, in the 0..1 range, becomes 100000 × (c − 0.5) and is then clamped, so
			// 0.6 gives 1 and 0.4 gives 0.
			float offset = threshold * contrast;
			float[][] newColorMatrix = new float[][] {
				new float[] { contrast, 0f, 0f, 0f, 0f },
				new float[] { 0f, contrast, 0f, 0f, 0f },
				new float[] { 0f, 0f, contrast, 0f, 0f },
				new float[] { 0f, 0f, 0f, 1f, 0f },
				new float[] { offset, offset, offset, 0f, 1f }
			};
			ColorMatrix colorMatrix = new ColorMatrix(newColorMatrix);
			return ApplyColorMatrix(image, colorMatrix);
		}

		public static Image ApplyGrayscale(Image image) {
			// The weights 0.3, 0.59 and 0.11 sum to 1, and every output channel gets the same
			// weighted sum, giving gray.
			float[][] grayMatrix = new float[][] {
				new float[] { 0.3f, 0.3f, 0.3f, 0.0f, 0.0f },
				new float[] { 0.59f, 0.59f, 0.59f, 0.0f, 0.0f },
				new float[] { 0.11f, 0.11f, 0.11f, 0.0f, 0.0f },
				new float[] { 0f, 0f, 0f, 1f, 0f, 0f },
				new float[] { 0f, 0f, 0f, 0f, 1f, 0f },
				new float[] { 0f, 0f, 0f, 0f, 0f, 1f }
			};
			ColorMatrix colorMatrix = new ColorMatrix(grayMatrix);
			return ApplyColorMatrix(image, colorMatrix);
		}

		private static Image ApplyColorMatrix(Image image, ColorMatrix matrix) {
			using (ImageAttributes imageAttributes = new ImageAttributes()) {
				imageAttributes.SetColorMatrix(matrix);
				Bitmap bmp = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppPArgb);
				try {
					bmp.SetResolution(FlxConsts.ImageResolution, FlxConsts.ImageResolution);
					using (Graphics graphics = Graphics.FromImage(bmp)) {
						graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
					}
				} catch (Exception) {
					// Frees the new bitmap if setup or drawing fails, then rethrows the original
					// exception.
					bmp.Dispose();
					throw;
				}
				return bmp;
			}
		}
#nullable restore
	}
}
