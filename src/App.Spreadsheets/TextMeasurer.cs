/*
 * Holds a font cache and a 1×1 bitmap whose Graphics, set to point units, is wrapped in a
 * GraphicsStateScope. The constructor begins drawing on it, and Dispose ends drawing before
 * releasing the graphics, bitmap and font cache.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using FlexCel.Core;

namespace App.Spreadsheets {
	class TextMeasurer : IDisposable {
		
#nullable disable
		public readonly Support.FontCache fontCache;
		public readonly Bitmap measureBitmap;
		public readonly Graphics measureGraphics;
		public readonly GraphicsContext measurer;

		internal TextMeasurer()
		{
			fontCache = new Support.FontCache();
			measureBitmap = BitmapConstructor.CreateBitmap(1, 1);
			measureGraphics = Graphics.FromImage(measureBitmap);
			measureGraphics.PageUnit = GraphicsUnit.Point;
			measurer = new GraphicsStateScope(measureGraphics);
			measurer.BeginDrawing();
		}

		public void Dispose()
		{
			// Drawing must end before the Graphics it wraps is disposed.
			measurer.EndDrawing();
			this.measureGraphics.Dispose();
			this.measureBitmap.Dispose();
			this.fontCache.Dispose();
			GC.SuppressFinalize(this);
		}
#nullable restore

	}
}
