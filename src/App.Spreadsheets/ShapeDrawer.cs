/*
 * Preset shapes are drawn by mapping lists of fractional points onto the shape's bounding
 * rectangle and passing the result to a GraphicsContext. Most shapes go through DrawPolygon.
 * Ellipse-based shapes go through DrawEllipseLines, which draws Bézier arcs plus straight strokes.
 * Each option-driven drawer first checks the render pass: a hidden pass draws nothing, a shadow
 * pass uses gray for pen and brush, and a normal pass reads line and fill colors from the shape
 * options. Pen widths are multiplied by the caller's scale, and each drawer returns a rectangle,
 * normally the bounds it was given.
 */
using System;
using System.Drawing;
using System.IO;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// Draws the preset shapes of the binary drawing format: each one as a polygon (in fractions of its bounds) or
	/// ellipse, filled and outlined with the shape's fill and line colors. Shadows are drawn in gray; hidden passes draw nothing.
	/// </summary>
	internal static class ShapeDrawer
	{
		private static Color OptColor(TShapeProperties shape, TShapeOption key, Color Default)
		{
			// Missing options or a missing key fall back to the default. Stored colors keep red in
			// the lowest byte, then green, then blue.
			if (shape.ShapeOptions == null || shape.ShapeOptions[key] == null) return Default;
			long c = shape.ShapeOptions.AsLong(key, 0);
			return Color.FromArgb((int)(c & 0xFF), (int)((c >> 8) & 0xFF), (int)((c >> 16) & 0xFF));
		}

		internal static Pen CreateLinePen(TShapeProperties shape, ExcelFile xls, RenderState shadow, bool forText)
		{
			// Line width is stored in EMUs, 12700 to the point. The 9525 default gives 0.75 pt,
			// the same width used when the shape has no options at all.
			float width = shape.ShapeOptions == null ? 0.75f : shape.ShapeOptions.AsLong(TShapeOption.lineWidth, 9525) / 12700f;
			// The shadow pass draws in gray whatever the shape's own line color is.
			Color c = shadow.Mode == RenderPhase.Shadow ? Color.Gray : OptColor(shape, TShapeOption.lineColor, Color.Black);
			return new Pen(c, width);
		}

		private static Brush CreateFillBrush(TShapeProperties shape, RenderState shadow)
		{
			// Same rule as the pen: gray in the shadow pass, otherwise the fill color, with white
			// as the default.
			return new SolidBrush(shadow.Mode == RenderPhase.Shadow ? Color.Gray : OptColor(shape, TShapeOption.fillColor, Color.White));
		}

		private static TPointF[] Points(RectangleF r, float[] unit)
		{
			// unit holds x, y pairs as fractions of the rectangle, and an odd trailing value is
			// dropped by the integer division. For example, for r at (10, 20) sized 100 by 50, the
			// pair (0.5, 1) maps to (60, 70).
			TPointF[] Result = new TPointF[unit.Length / 2];
			for (int i = 0; i < Result.Length; i++) Result[i] = new TPointF(r.Left + r.Width * unit[2 * i], r.Top + r.Height * unit[2 * i + 1]);
			return Result;
		}

		internal static RectangleF DrawPolygon(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, float scale, params float[] unit)
		{
			// In a hidden pass nothing is drawn, but the bounds are still returned so callers get
			// the same result.
			if (shadow.Mode == RenderPhase.Hidden) return r;
			using (Pen pen = CreateLinePen(shape, xls, shadow, false))
			using (Brush brush = CreateFillBrush(shape, shadow))
			{
				// The width is scaled after the pen is made; a scale of 2 turns the 0.75 pt
				// default into 1.5 pt.
				pen.Width *= scale;
				g.DrawAndFillPolygon(pen, brush, Points(r, unit));
			}
			return r;
		}

		/// <summary>Ellipse as four Bézier arcs.</summary>
		private static TPointF[] EllipsePoints(RectangleF r)
		{
			// 0.5522848 is the Bézier control distance for a quarter circle of radius 1. It is
			// halved because the circle here has radius 0.5 in unit space.
			const float k = 0.5522848f / 2;
			// There are thirteen points: the start at the top, then three per quarter arc (two
			// controls and an end), as AddBeziers needs.
			return Points(r, new float[] { 0.5f, 0, 0.5f + k, 0, 1, 0.5f - k, 1, 0.5f, 1, 0.5f + k, 0.5f + k, 1, 0.5f, 1,
				0.5f - k, 1, 0, 0.5f + k, 0, 0.5f, 0, 0.5f - k, 0.5f - k, 0, 0.5f, 0 });
		}

		private static RectangleF DrawEllipseLines(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, float scale, params float[] lines)
		{
			if (shadow.Mode == RenderPhase.Hidden) return r;
			using (Pen pen = CreateLinePen(shape, xls, shadow, false))
			using (Brush brush = CreateFillBrush(shape, shadow))
			{
				pen.Width *= scale;
				g.DrawAndFillBeziers(pen, brush, EllipsePoints(r));
				TPointF[] p = Points(r, lines);
				// lines holds segments of two points each; a lone last point is skipped.
				for (int i = 0; i + 1 < p.Length; i += 2) g.DrawLine(pen, p[i].X, p[i].Y, p[i + 1].X, p[i + 1].Y);
			}
			return r;
		}

		internal static RectangleF DrawRectangle(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The corners run clockwise from the upper-left.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0, 1, 0, 1, 1, 0, 1);
		}

		internal static RectangleF DrawPlaque(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// An octagon whose corners are cut at 5% of the width and height.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.05f, 0, 0.95f, 0, 1, 0.05f, 1, 0.95f, 0.95f, 1, 0.05f, 1, 0, 0.95f, 0, 0.05f);
		}

		/// <summary>A rectangle with its corners cut by round at each side, in the given brush and pen (buttons).</summary>
		internal static RectangleF DrawPlaque(GraphicsContext g, TClippingStyle clippingStyle, RectangleF r, float round, Brush brush, Pen pen)
		{
			// Unlike the other drawers, this overload has no render pass check and uses the
			// caller's pen and brush as given. For example, a round of 0.1 cuts each corner at 10%
			// of the width and height.
			g.DrawAndFillPolygon(pen, brush, Points(r, new float[] { round, 0, 1 - round, 0, 1, round, 1, 1 - round, 1 - round, 1, round, 1, 0, 1 - round, 0, round }));
			return r;
		}

		internal static RectangleF DrawEllipse(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawEllipseLines(g, xls, shape, r, shadow, scale);
		}

		internal static RectangleF DrawCan(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The ellipse plus a straight line across its middle.
			return DrawEllipseLines(g, xls, shape, r, shadow, scale, 0, 0.5f, 1, 0.5f);
		}

		internal static RectangleF DrawSmileyFace(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Three strokes: two short vertical eyes at 35% and 65% across, and a flat mouth at
			// 70% down.
			return DrawEllipseLines(g, xls, shape, r, shadow, scale, 0.35f, 0.35f, 0.35f, 0.4f, 0.65f, 0.35f, 0.65f, 0.4f, 0.3f, 0.7f, 0.7f, 0.7f);
		}

		internal static RectangleF DrawDonut(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			DrawEllipseLines(g, xls, shape, r, shadow, scale);
			// The outer ellipse is drawn first. The inner one is shrunk by a quarter of the width
			// and height on each side (100 wide becomes 50) and filled on top with the same brush.
			// The inner rectangle is what is returned.
			return DrawEllipseLines(g, xls, shape, RectangleF.Inflate(r, -r.Width / 4, -r.Height / 4), shadow, scale);
		}

		internal static RectangleF DrawNoSymbol(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// One diagonal from upper-left to lower-right, inset by 15%.
			return DrawEllipseLines(g, xls, shape, r, shadow, scale, 0.15f, 0.15f, 0.85f, 0.85f);
		}

		internal static RectangleF DrawCircleCross(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Both diagonals, each inset by 15%.
			return DrawEllipseLines(g, xls, shape, r, shadow, scale, 0.15f, 0.15f, 0.85f, 0.85f, 0.85f, 0.15f, 0.15f, 0.85f);
		}

		internal static RectangleF DrawCircleCrosshair(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A vertical and a horizontal line through the center, running edge to edge.
			return DrawEllipseLines(g, xls, shape, r, shadow, scale, 0.5f, 0, 0.5f, 1, 0, 0.5f, 1, 0.5f);
		}

		internal static RectangleF DrawHeart(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A heart with straight edges, a notch at the top center 20% down, and its point at
			// the bottom center.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f, 0.2f, 0.7f, 0, 0.95f, 0.05f, 1, 0.3f, 0.5f, 1, 0, 0.3f, 0.05f, 0.05f, 0.3f, 0);
		}

		internal static RectangleF DrawLine(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			if (shadow.Mode == RenderPhase.Hidden) return r;
			using (Pen pen = CreateLinePen(shape, xls, shadow, false))
			{
				pen.Width *= scale;
				// With FlipV the line runs from lower-left to upper-right instead of from
				// upper-left to lower-right.
				if (shape.FlipV) g.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Top); else g.DrawLine(pen, r.Left, r.Top, r.Right, r.Bottom);
			}
			return r;
		}

		internal static RectangleF DrawArrowConnector(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Drawn as the same plain line as DrawLine.
			return DrawLine(g, xls, shape, r, shadow, clippingStyle, scale);
		}

		internal static RectangleF DrawDiamondLine(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f, 0, 1, 0.5f, 0, 0.5f, 1, 0.5f, 0.5f, 1, 0, 0.5f);
		}

		internal static RectangleF DrawFlowchartDelay(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A flat left side, with straight segments standing in for the rounded right side,
			// which peaks at (1, 0.5).
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0, 0.6f, 0, 0.9f, 0.1f, 1, 0.5f, 0.9f, 0.9f, 0.6f, 1, 0, 1);
		}

		internal static RectangleF DrawFlowchartPredefinedProcess(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// One closed path traces the outer rectangle and passes along inner verticals at 10%
			// and 90% of the width.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0, 0.1f, 0, 0.1f, 1, 0.9f, 1, 0.9f, 0, 1, 0, 1, 1, 0, 1);
		}

		internal static RectangleF DrawFlowchartInternalStorage(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The path traces the rectangle and runs back over an inner vertical at 10% across and
			// a horizontal at 10% down.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0, 1, 0, 1, 1, 0.1f, 1, 0.1f, 0, 0.1f, 0.1f, 1, 0.1f, 0, 0.1f, 0, 1, 0.1f, 1, 0.1f, 0);
		}

		/// <summary>adj is the slant in 1/21600 of the width, as the preset's adjust value.</summary>
		internal static RectangleF DrawParallelogram(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, int adj)
		{
			// For example, an adjust value of 5400 gives a = 0.25: the top edge starts a quarter
			// in from the left, and the bottom edge ends a quarter in from the right.
			float a = adj / 21600f;
			return DrawPolygon(g, xls, shape, r, shadow, scale, a, 0, 1, 0, 1 - a, 1, 0, 1);
		}

		internal static RectangleF DrawTrapezoid(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, int adj, bool inverted)
		{
			float a = adj / 21600f;
			// inverted narrows the top edge by a at each side; otherwise the bottom edge is
			// narrowed.
			if (inverted) return DrawPolygon(g, xls, shape, r, shadow, scale, a, 0, 1 - a, 0, 1, 1, 0, 1);
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0, 1, 0, 1 - a, 1, a, 1);
		}

		internal static RectangleF DrawHexagon(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, int adj)
		{
			// The hexagon has points at the middle of the left and right sides, and a is the inset
			// of the top and bottom corners.
			float a = adj / 21600f;
			return DrawPolygon(g, xls, shape, r, shadow, scale, a, 0, 1 - a, 0, 1, 0.5f, 1 - a, 1, a, 1, 0, 0.5f);
		}

		internal static RectangleF DrawRectangleCallout(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, bool rounded)
		{
			// The body takes the top 80% of the height. A pointer with its base between 0.3 and
			// 0.6 across runs down to (0.2, 1). rounded cuts the corners by 5%.
			float c = rounded ? 0.05f : 0;
			return DrawPolygon(g, xls, shape, r, shadow, scale, c, 0, 1 - c, 0, 1, c, 1, 0.8f - c, 1 - c, 0.8f, 0.6f, 0.8f, 0.2f, 1, 0.3f, 0.8f, c, 0.8f, 0, 0.8f - c, 0, c);
		}

		internal static RectangleF DrawHorizontalArrow(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, bool left)
		{
			// The head takes a quarter of the width and the full height; the shaft is the middle
			// half of the height.
			if (left) return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0.5f, 0.25f, 0, 0.25f, 0.25f, 1, 0.25f, 1, 0.75f, 0.25f, 0.75f, 0.25f, 1);
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0, 0.25f, 0.75f, 0.25f, 0.75f, 0, 1, 0.5f, 0.75f, 1, 0.75f, 0.75f, 0, 0.75f);
		}

		internal static RectangleF DrawVerticalArrow(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, bool up)
		{
			// The same layout turned upright: the head takes a quarter of the height, and the
			// shaft is the middle half of the width.
			if (up) return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f, 0, 1, 0.25f, 0.75f, 0.25f, 0.75f, 1, 0.25f, 1, 0.25f, 0.25f, 0, 0.25f);
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.25f, 0, 0.75f, 0, 0.75f, 0.75f, 1, 0.75f, 0.5f, 1, 0, 0.75f, 0.25f, 0.75f);
		}

		/// <summary>A star of 4 * points tips; inner is the inner radius in 1/21600 of the size.</summary>
		internal static RectangleF DrawStar(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale, int points, int inner)
		{
			// For example, points 2 and inner 5400 give 8 tips with an inner radius of 0.25,
			// against 0.5 for the tips.
			return DrawStarPoints(g, xls, shape, r, shadow, scale, 4 * points, inner / 21600f);
		}

		internal static RectangleF DrawStar5(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawStarPoints(g, xls, shape, r, shadow, scale, 5, 0.19f);
		}

		internal static RectangleF DrawStarBurst(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawStarPoints(g, xls, shape, r, shadow, scale, 8, 0.3f);
		}

		private static RectangleF DrawStarPoints(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, float scale, int tips, float inner)
		{
			// There are 2 * tips vertices of two coordinates each. They alternate between the
			// outer radius 0.5 (even i) and the inner radius, every π/tips radians. They start at
			// -π/2, so the first tip points straight up on a y-down surface; with 5 tips the
			// vertices are 36° apart.
			float[] unit = new float[tips * 4];
			for (int i = 0; i < tips * 2; i++)
			{
				double a = Math.PI * i / tips - Math.PI / 2;
				float rad = i % 2 == 0 ? 0.5f : inner;
				unit[2 * i] = (float)(0.5 + rad * Math.Cos(a));
				unit[2 * i + 1] = (float)(0.5 + rad * Math.Sin(a));
			}
			return DrawPolygon(g, xls, shape, r, shadow, scale, unit);
		}

		/// <summary>The picture of the object, stretched to its bounds; the shadow pass draws its gray silhouette.</summary>
		internal static void DrawImage(GraphicsContext g, ExcelFile xls, TShapeProperties shape, int anchorNum, string objectPath, RectangleF r, RenderState shadow, float scale)
		{
			if (shadow.Mode == RenderPhase.Hidden) return;
			byte[] data = xls.GetImage(anchorNum, objectPath);
			// Nothing is drawn for an anchor that has no image data.
			if (data == null) return;
			// The stream stays open until drawing is done, as GDI+ requires for an image read from
			// a stream.
			using (MemoryStream ms = new MemoryStream(data))
			using (Image img = Image.FromStream(ms))
			{
				// -1 means no key color, and brightness 0 with contrast and gamma 0x10000 leave
				// the picture as it is. In the shadow pass, the gray shadow color turns the
				// picture into a silhouette.
				g.DrawImage(img, r, new RectangleF(0, 0, img.Width, img.Height), -1, 0, 0x10000, 0x10000, shadow.Mode == RenderPhase.Shadow ? Color.Gray : Color.Empty, ms);
			}
		}

		internal static RectangleF DrawTriangleShape(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// An isosceles triangle pointing up.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f,0f, 1f,1f, 0f,1f);
		}

		internal static RectangleF DrawFlowchartMerge(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A right triangle with its right angle at the lower-left.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,1f, 0f,1f);
		}

		internal static RectangleF DrawDiamond(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f,0f, 1f,0.5f, 0.5f,1f, 0f,0.5f);
		}

		internal static RectangleF DrawOctagon(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// An octagon whose corners are cut at 29% of each side.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.29f,0f, 0.71f,0f, 1f,0.29f, 1f,0.71f, 0.71f,1f, 0.29f,1f, 0f,0.71f, 0f,0.29f);
		}

		internal static RectangleF DrawPentagon(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f,0f, 1f,0.38f, 0.81f,1f, 0.19f,1f, 0f,0.38f);
		}

		internal static RectangleF DrawCross(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A plus sign whose arms are half the width and half the height.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.25f,0f, 0.75f,0f, 0.75f,0.25f, 1f,0.25f, 1f,0.75f, 0.75f,0.75f, 0.75f,1f, 0.25f,1f, 0.25f,0.75f, 0f,0.75f, 0f,0.25f, 0.25f,0.25f);
		}

		internal static RectangleF DrawCube(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The outline only: a rectangle with the upper-left and lower-right corners cut by a
			// quarter, without inner edges.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0.25f, 0.25f,0f, 1f,0f, 1f,0.75f, 0.75f,1f, 0f,1f);
		}

		internal static RectangleF DrawFrame(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The same outline as DrawRectangle.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,0f, 1f,1f, 0f,1f);
		}

		internal static RectangleF DrawFoldedCorner(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A rectangle with its lower-right corner cut from 83% down the right side to 83%
			// across the bottom.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,0f, 1f,0.83f, 0.83f,1f, 0f,1f);
		}

		internal static RectangleF DrawLightningBolt(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.39f,0f, 0.6f,0.3f, 0.5f,0.35f, 0.77f,0.62f, 0.68f,0.66f, 1f,1f, 0.4f,0.72f, 0.51f,0.67f, 0.2f,0.44f, 0.3f,0.4f, 0f,0.17f);
		}

		internal static RectangleF DrawHomePlate(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 0.75f,0f, 1f,0.5f, 0.75f,1f, 0f,1f);
		}

		internal static RectangleF DrawChevron(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The outline of DrawHomePlate with a notch a quarter of the width deep on the left.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 0.75f,0f, 1f,0.5f, 0.75f,1f, 0f,1f, 0.25f,0.5f);
		}

		internal static RectangleF DrawLeftRightArrow(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Heads take the outer 20% at each end; the shaft is the middle half of the height.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0.5f, 0.2f,0f, 0.2f,0.25f, 0.8f,0.25f, 0.8f,0f, 1f,0.5f, 0.8f,1f, 0.8f,0.75f, 0.2f,0.75f, 0.2f,1f);
		}

		internal static RectangleF DrawUpDownArrow(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The vertical counterpart of DrawLeftRightArrow, with heads on the top and bottom
			// 20%.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f,0f, 1f,0.2f, 0.75f,0.2f, 0.75f,0.8f, 1f,0.8f, 0.5f,1f, 0f,0.8f, 0.25f,0.8f, 0.25f,0.2f, 0f,0.2f);
		}

		internal static RectangleF DrawQuadArrow(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Four heads on one outline, each 15% deep, joined by arms 10% wide around the center.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f,0f, 0.65f,0.15f, 0.55f,0.15f, 0.55f,0.45f, 0.85f,0.45f, 0.85f,0.35f, 1f,0.5f, 0.85f,0.65f, 0.85f,0.55f, 0.55f,0.55f, 0.55f,0.85f, 0.65f,0.85f, 0.5f,1f, 0.35f,0.85f, 0.45f,0.85f, 0.45f,0.55f, 0.15f,0.55f, 0.15f,0.65f, 0f,0.5f, 0.15f,0.35f, 0.15f,0.45f, 0.45f,0.45f, 0.45f,0.15f, 0.35f,0.15f);
		}

		internal static RectangleF DrawLeftArrowCallout(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The tip is at the right edge, and the left end is notched at 15% of the width.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0.25f, 0.75f,0.25f, 0.75f,0f, 1f,0.5f, 0.75f,1f, 0.75f,0.75f, 0f,0.75f, 0.15f,0.5f);
		}

		internal static RectangleF DrawStripedRightArrow(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.15f,0.25f, 0.75f,0.25f, 0.75f,0f, 1f,0.5f, 0.75f,1f, 0.75f,0.75f, 0.15f,0.75f);
		}

		internal static RectangleF DrawFlowchartManualInput(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The top edge slopes from 20% down at the left to the top at the right.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0.2f, 1f,0f, 1f,1f, 0f,1f);
		}

		internal static RectangleF DrawFlowchartCard(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A rectangle with its upper-left corner cut at 20%.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.2f,0f, 1f,0f, 1f,1f, 0f,1f, 0f,0.2f);
		}

		internal static RectangleF DrawFlowchartCollate(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The edges cross in the center, giving two triangles that meet point to point.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,0f, 0f,1f, 1f,1f);
		}

		internal static RectangleF DrawHalfTriangle(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A triangle pointing down.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,0f, 0.5f,1f);
		}

		internal static RectangleF DrawFlowchartOffPageConnector(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A rectangle whose lower 20% narrows to a point at the bottom center.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,0f, 1f,0.8f, 0.5f,1f, 0f,0.8f);
		}

		internal static RectangleF DrawWave(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Waves made of straight segments along the top and bottom edges.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0.1f, 0.25f,0f, 0.5f,0.1f, 0.75f,0.2f, 1f,0.1f, 1f,0.9f, 0.75f,1f, 0.5f,0.9f, 0.25f,0.8f, 0f,0.9f);
		}

		internal static RectangleF DrawRoundedFrame(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.1f,0f, 0.9f,0f, 1f,0.1f, 1f,0.9f, 0.9f,1f, 0.1f,1f, 0f,0.9f, 0f,0.1f);
		}

		internal static RectangleF DrawCustomShape(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The bounding rectangle.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0f,0f, 1f,0f, 1f,1f, 0f,1f);
		}

		internal static RectangleF DrawFlowchartTape(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A hexagon with points at the middle of the left and right sides.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.15f,0f, 0.85f,0f, 1f,0.5f, 0.85f,1f, 0.15f,1f, 0f,0.5f);
		}

		internal static RectangleF DrawFlowchartDisplay(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Pointed at the left; at the right, the outline turns in to 85% across at mid-height.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.15f,0f, 1f,0f, 0.85f,0.5f, 1f,1f, 0.15f,1f, 0f,0.5f);
		}

		internal static RectangleF DrawFlowchartDelayRight(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The same outline as DrawFlowchartTape.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.15f,0f, 0.85f,0f, 1f,0.5f, 0.85f,1f, 0.15f,1f, 0f,0.5f);
		}

		internal static RectangleF DrawExplosion1(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// A jagged outline of 18 points that touches all four edges of the bounds.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.5f,0.1f, 0.62f,0f, 0.66f,0.2f, 0.9f,0.1f, 0.8f,0.35f, 1f,0.45f, 0.82f,0.6f, 0.95f,0.85f, 0.65f,0.78f, 0.55f,1f, 0.45f,0.8f, 0.2f,0.95f, 0.25f,0.7f, 0f,0.6f, 0.18f,0.45f, 0.05f,0.2f, 0.3f,0.3f, 0.35f,0.05f);
		}

		internal static RectangleF DrawExplosion2(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// The same kind of jagged outline, with 17 points.
			return DrawPolygon(g, xls, shape, r, shadow, scale, 0.45f,0.15f, 0.6f,0f, 0.65f,0.25f, 0.95f,0.15f, 0.8f,0.4f, 1f,0.5f, 0.8f,0.62f, 0.9f,0.9f, 0.6f,0.75f, 0.5f,1f, 0.4f,0.8f, 0.1f,0.9f, 0.2f,0.65f, 0f,0.5f, 0.2f,0.35f, 0.1f,0.1f, 0.35f,0.25f);
		}
	}
}
