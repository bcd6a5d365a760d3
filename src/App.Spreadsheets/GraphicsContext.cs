/*
 * Renderers draw shapes, text and images only through these members, so the same drawing code can
 * target any implementing surface.
 */
using System;
using System.Drawing;
using System.IO;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// A surface the renderers draw on, in points: GDI+ (GraphicsStateScope) or a PDF page. Text is placed by the
	/// bottom of its line (baseline plus descent).
	/// </summary>
	internal interface GraphicsContext
	{
		void BeginDrawing();
		void EndDrawing();

		/// <summary>
		/// In GraphicsStateScope each Restore pops the value its matching Save pushed. Saves and
		/// restores must therefore pair in last-in, first-out order, and an unmatched restore pops
		/// an empty stack.
		/// </summary>
		void SaveState();
		void RestoreState();
		void SaveTransform();
		void RestoreTransform();
		void Rotate(float x, float y, float angle);
		TPointF Transform(TPointF point);
		void SetClip(RectangleF rect);

		SizeF MeasureString(string text, Font font);
		/// <summary>
		/// This overload measures the text as placed at the given point; the other measures it at
		/// the origin.
		/// </summary>
		SizeF MeasureString(string text, Font font, TPointF position);
		float FontDescent(Font font);
		void DrawString(string text, Font font, Brush brush, float x, float y);

		void DrawLine(Pen pen, float x1, float y1, float x2, float y2);
		void DrawLines(Pen pen, TPointF[] points);
		void DrawRectangle(Pen pen, float x, float y, float width, float height);
		void FillRectangle(Brush brush, float x, float y, float width, float height);
		void DrawAndFillRectangle(Pen pen, Brush brush, float x, float y, float width, float height);
		void DrawAndFillBeziers(Pen pen, Brush brush, TPointF[] points);
		void DrawAndFillPolygon(Pen pen, Brush brush, TPointF[] points);
		void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, long transparentColor, int brightness, int contrast, int gamma, Color shadowColor, Stream imageData);
		void AddHyperLink(float x, float y, float width, float height, string url);
	}
}
