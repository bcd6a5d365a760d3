using System.Drawing;
using System.Drawing.Imaging;

namespace App.Spreadsheets
{
	/// <summary>
	/// Creates the bitmaps the renderers draw on and measure with.
	/// </summary>
	internal static class BitmapConstructor
	{
		internal static Bitmap CreateBitmap(int width, int height)
		{
			return new Bitmap(width, height, PixelFormat.Format32bppArgb);
		}
	}
}
