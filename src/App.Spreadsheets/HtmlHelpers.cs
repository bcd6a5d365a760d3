using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Render;

namespace App.Spreadsheets
{
	/// <summary>
	/// Colors and image formats as HTML writes them.
	/// </summary>
	internal static class HtmlHelpers
	{
		internal static string GetColor(ExcelFile xls, TExcelColor color, Color automatic)
		{
			Color c = color.ToColor(xls, automatic);
			// Alpha is dropped. The result is always "#RRGGBB" in upper-case invariant hex, so
			// (255, 128, 0) gives "#FF8000".
			return "#" + c.R.ToString("X2", CultureInfo.InvariantCulture) + c.G.ToString("X2", CultureInfo.InvariantCulture) + c.B.ToString("X2", CultureInfo.InvariantCulture);
		}

		internal static ImageFormat GetImageFormat(THtmlImageFormat format)
		{
			switch (format)
			{
				case THtmlImageFormat.Gif: return ImageFormat.Gif;
				case THtmlImageFormat.Jpeg: return ImageFormat.Jpeg;
			}
			// Any format other than Gif or Jpeg falls back to PNG.
			return ImageFormat.Png;
		}
	}

	/// <summary>
	/// Packs a row and a column in one key.
	/// </summary>
	internal static class IntPairPacking
	{
		internal static long PackInts(int high, int low)
		{
			// Casting low to uint stops sign extension from overwriting the high half. For
			// example, (1, -1) packs to 0x1FFFFFFFF.
			return ((long)high << 32) | (uint)low;
		}
	}
}
