/*
 * Drawing calls are forwarded to one System.Drawing.Graphics. Helpers convert TPointF arrays,
 * place text by the bottom of its line, and build color matrices for images. BeginDrawing switches
 * the canvas to points and creates the shared typographic string format, and EndDrawing disposes
 * it. A measure or draw call made outside that pair recreates the format through the Format
 * property. Graphics states and transforms are saved on two separate stacks, so restoring one
 * never undoes the other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// GraphicsContext over a System.Drawing.Graphics whose page unit is the point.
	/// </summary>
	internal class GraphicsStateScope : GraphicsContext
	{
		private readonly Graphics canvas;
		private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();
		private readonly Stack<Matrix> transforms = new Stack<Matrix>();
		private StringFormat format;

		internal GraphicsStateScope(Graphics aCanvas)
		{
			canvas = aCanvas;
		}

		/// <summary>
		/// Makes width and height positive, moving the origin where needed.
		/// </summary>
		internal static void Normalize(ref RectangleF r)
		{
			// For example, X 10 with Width -4 becomes X 6 with Width 4, which covers the same
			// area.
			if (r.Width < 0) { r.X += r.Width; r.Width = -r.Width; }
			if (r.Height < 0) { r.Y += r.Height; r.Height = -r.Height; }
		}

		public void BeginDrawing()
		{
			canvas.PageUnit = GraphicsUnit.Point;
			// The format is cloned so this context owns the instance and can dispose it in
			// EndDrawing. Trailing spaces count toward the measured width, and NoWrap keeps each
			// string on one line.
			format = (StringFormat)StringFormat.GenericTypographic.Clone();
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
		}

		public void EndDrawing()
		{
			if (format != null) format.Dispose();
			format = null;
		}

		private StringFormat Format
		{
			get
			{
				if (format == null) BeginDrawing();
				return format;
			}
		}

		public void SaveState() { states.Push(canvas.Save()); }
		public void RestoreState() { canvas.Restore(states.Pop()); }
		/// <summary>
		/// The Graphics.Transform getter returns a copy, so later transforms leave the saved matrix
		/// unchanged.
		/// </summary>
		public void SaveTransform() { transforms.Push(canvas.Transform); }
		public void RestoreTransform() { canvas.Transform = transforms.Pop(); }

		/// <summary>
		/// Rotates counterclockwise by angle degrees around (x, y).
		/// </summary>
		public void Rotate(float x, float y, float angle)
		{
			// The order matters: move the pivot to the origin, rotate, then move it back. The
			// angle is negated because GDI+ rotates clockwise on a y-down surface.
			canvas.TranslateTransform(x, y);
			canvas.RotateTransform(-angle);
			canvas.TranslateTransform(-x, -y);
		}

		public TPointF Transform(TPointF point)
		{
			PointF[] p = { new PointF(point.X, point.Y) };
			using (Matrix m = canvas.Transform) m.TransformPoints(p);
			return new TPointF(p[0].X, p[0].Y);
		}

		public void SetClip(RectangleF rect) { canvas.SetClip(rect, CombineMode.Replace); }

		public SizeF MeasureString(string text, Font font)
		{
			return canvas.MeasureString(text, font, new PointF(0, 0), Format);
		}

		public SizeF MeasureString(string text, Font font, TPointF position)
		{
			return canvas.MeasureString(text, font, new PointF(position.X, position.Y), Format);
		}

		private static float EmToPoints(Font font, int designUnits)
		{
			// Design units are scaled by the font size over the em height. For example, 434 units
			// of descent with an em of 2048 at 10 pt give about 2.12 pt.
			return designUnits * font.SizeInPoints / font.FontFamily.GetEmHeight(font.Style);
		}

		public float FontDescent(Font font)
		{
			return EmToPoints(font, font.FontFamily.GetCellDescent(font.Style));
		}

		public void DrawString(string text, Font font, Brush brush, float x, float y)
		{
			// GDI+ draws from the top of the line, so the ascent and the descent are subtracted
			// from the bottom that the caller gives. At 10 pt with an ascent of 1854 and a descent
			// of 434 out of 2048, a y of 100 gives a top of about 88.83.
			float top = y - FontDescent(font) - EmToPoints(font, font.FontFamily.GetCellAscent(font.Style));
			canvas.DrawString(text, font, brush, x, top, Format);
		}

		private static PointF[] ToPoints(TPointF[] points)
		{
			PointF[] result = new PointF[points.Length];
			for (int i = 0; i < points.Length; i++) result[i] = new PointF(points[i].X, points[i].Y);
			return result;
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2) { canvas.DrawLine(pen, x1, y1, x2, y2); }
		public void DrawLines(Pen pen, TPointF[] points) { canvas.DrawLines(pen, ToPoints(points)); }
		public void DrawRectangle(Pen pen, float x, float y, float width, float height) { canvas.DrawRectangle(pen, x, y, width, height); }
		public void FillRectangle(Brush brush, float x, float y, float width, float height) { canvas.FillRectangle(brush, x, y, width, height); }

		public void DrawAndFillRectangle(Pen pen, Brush brush, float x, float y, float width, float height)
		{
			// The fill comes first so the outline is drawn over it; a null brush or pen skips that
			// part.
			if (brush != null) canvas.FillRectangle(brush, x, y, width, height);
			if (pen != null) canvas.DrawRectangle(pen, x, y, width, height);
		}

		public void DrawAndFillBeziers(Pen pen, Brush brush, TPointF[] points)
		{
			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddBeziers(ToPoints(points));
				if (brush != null) canvas.FillPath(brush, path);
				if (pen != null) canvas.DrawPath(pen, path);
			}
		}

		public void DrawAndFillPolygon(Pen pen, Brush brush, TPointF[] points)
		{
			PointF[] p = ToPoints(points);
			if (brush != null) canvas.FillPolygon(brush, p);
			if (pen != null) canvas.DrawPolygon(pen, p);
		}

		/// <summary>
		/// Draws the image with its transparent color (-1 for none), brightness, contrast and gamma (65536 = 1), or as a
		/// shadow of shadowColor when that is not empty.
		/// </summary>
		public void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, long transparentColor, int brightness, int contrast, int gamma, Color shadowColor, Stream imageData)
		{
			using (ImageAttributes attr = new ImageAttributes())
			{
				if (transparentColor >= 0)
				{
					// The key color packs red in the lowest byte, then green, then blue. Using the
					// same color as both bounds keys out exactly that color.
					Color c = Color.FromArgb((int)(transparentColor & 0xFF), (int)((transparentColor >> 8) & 0xFF), (int)((transparentColor >> 16) & 0xFF));
					attr.SetColorKey(c, c);
				}
				// With contrast 65536 and brightness 0, k is 1 and b is 0, so the color matrix
				// leaves colors unchanged.
				float b = brightness / 65536f, k = contrast / 65536f;
				float[][] m;
				if (!shadowColor.IsEmpty)
				{
					// For a shadow, the red, green and blue inputs are zeroed and replaced by the
					// shadow color in the translation row. Alpha is scaled by the shadow color's
					// alpha, which gives a one-color silhouette of the image.
					m = new float[][] { new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, shadowColor.A / 255f, 0 }, new float[] { shadowColor.R / 255f, shadowColor.G / 255f, shadowColor.B / 255f, 0, 1 } };
				}
				else
				{
					m = new float[][] { new float[] { k, 0, 0, 0, 0 }, new float[] { 0, k, 0, 0, 0 }, new float[] { 0, 0, k, 0, 0 }, new float[] { 0, 0, 0, 1, 0 }, new float[] { b, b, b, 0, 1 } };
				}
				attr.SetColorMatrix(new ColorMatrix(m));
				// A gamma of 0 or of 65536 leaves gamma untouched.
				if (gamma != 0 && gamma != 65536) attr.SetGamma(gamma / 65536f);
				// Three points (upper-left, upper-right, lower-left) map the source onto the
				// destination; srcRect is read in pixels.
				PointF[] dest = { destRect.Location, new PointF(destRect.Right, destRect.Top), new PointF(destRect.Left, destRect.Bottom) };
				canvas.DrawImage(image, dest, srcRect, GraphicsUnit.Pixel, attr);
			}
		}

		public void AddHyperLink(float x, float y, float width, float height, string url)
		{
			//A bitmap has no links.
		}
	}

	/// <summary>
	/// A bitmap of w x h pixels at dpi, filled with a background color, to draw on in points.
	/// </summary>
	internal sealed class BitmapCanvas : IDisposable
	{
		private Bitmap bitmap;
		private readonly Graphics graphics;

		internal BitmapCanvas(float dpi, SmoothingMode smoothingMode, bool antiAliasText, InterpolationMode interpolationMode, Color background, int w, int h)
		{
			// A Bitmap cannot have a zero size, so each side is at least one pixel.
			bitmap = new Bitmap(Math.Max(w, 1), Math.Max(h, 1), PixelFormat.Format32bppArgb);
			// With this resolution, one point on the canvas is dpi/72 pixels; at 96 dpi, 72 points
			// cover 96 pixels.
			bitmap.SetResolution(dpi, dpi);
			graphics = Graphics.FromImage(bitmap);
			graphics.Clear(background.IsEmpty ? Color.Transparent : background);
			graphics.SmoothingMode = smoothingMode;
			graphics.InterpolationMode = interpolationMode;
			graphics.TextRenderingHint = antiAliasText ? System.Drawing.Text.TextRenderingHint.AntiAlias : System.Drawing.Text.TextRenderingHint.SystemDefault;
			graphics.PageUnit = GraphicsUnit.Point;
		}

		internal Graphics GetGraphics()
		{
			return graphics;
		}

		/// <summary>
		/// The bitmap; it is no longer disposed with the canvas.
		/// </summary>
		internal Image GetImage()
		{
			Bitmap result = bitmap;
			bitmap = null;
			return result;
		}

		public void Dispose()
		{
			graphics.Dispose();
			// The bitmap is null once GetImage has handed it out, so only a bitmap still owned
			// here is disposed.
			if (bitmap != null) bitmap.Dispose();
		}
	}
}
