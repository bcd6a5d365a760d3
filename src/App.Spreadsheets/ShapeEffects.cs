/*
 * Draws two kinds of shape content onto a GraphicsContext. DrawWordArt writes the shape's text in
 * Arial, centred in its bounds. Its size comes from the bounds height and its color from the
 * shape's line pen. ShapeGeometryRenderer.Draw evaluates every path of the shape's extension data
 * over an area the size of the bounds. It flattens each path's lines, cubic Béziers and arcs into
 * points divided by the path size, and passes those points to ShapeDrawer.DrawPolygon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Core;
using Support;

namespace App.Spreadsheets
{
	/// <summary>
	/// WordArt: the text of the shape filled with the shape's fill color, sized to the height of its bounds.
	/// </summary>
	internal static class ShapeEffects
	{
		internal static void DrawWordArt(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			// Nothing is drawn in the hidden phase or for a shape without text.
			if (shadow.Mode == RenderPhase.Hidden || shape.Text == null) return;
			TFlxFont font = new TFlxFont();
			font.Name = "Arial";
			// Size20 holds twentieths of a point: a height of 40 at scale 1 gives 40 * 20 * 0.75 =
			// 600, a 30-point font.
			font.Size20 = (int)(r.Height / scale * 20 * 0.75f);
			Color color;
			// Only the pen's color is kept; the pen is disposed at once.
			using (Pen p = ShapeDrawer.CreateLinePen(shape, xls, shadow, true)) color = p.Color;
			FontStyleMetrics fs = new FontStyleMetrics(TFlxFontStyles.None);
			HorizontalAlign ha = HorizontalAlign.Center;
			RectangleF bounds = r;
			RectangleHelper.DrawText(xls, g, null, scale, false, null, -1, -1, ref r, ref bounds, null, true, false, 0, false, false, THFlxAlignment.center, TVFlxAlignment.center, 0, true, font, ref color, ref fs, ref ha, CalcMode.Center, 0, shape.Text, false, true, 0, null);
		}
	}

	/// <summary>
	/// Shapes read with a DrawingML geometry: each path, with its guides evaluated over the shape's area, filled and outlined with the shape's fill and line.
	/// </summary>
	internal static class ShapeGeometryRenderer
	{
		internal static RectangleF Draw(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			TDrawingRelativeRect area = new TDrawingRelativeRect(0, 0, r.Width, r.Height);
			Guid calcId = Guid.NewGuid();
			foreach (ShapePath path in shape.GetExtensionData().Paths)
			{
				// A zero path width or height falls back to the bounds size.
				double w = path.Width != 0 ? path.Width : r.Width, h = path.Height != 0 ? path.Height : r.Height;
				List<float> unit = new List<float>();
				double x = 0, y = 0;
				foreach (PathCommand c in path.Commands)
				{
					MoveToCommand m = c as MoveToCommand; LineToCommand l = c as LineToCommand; CubicBezierCommand b = c as CubicBezierCommand; ArcCommand a = c as ArcCommand;
					if (m != null || l != null)
					{
						PathPoint p = m != null ? m.Target : l.EndPoint;
						x = p.XFormula.Evaluate(0, area, calcId) / w; y = p.YFormula.Evaluate(0, area, calcId) / h;
						unit.Add((float)x); unit.Add((float)y);
					}
					else if (b != null)
					{
						double x1 = b.Control1X.Evaluate(0, area, calcId) / w, y1 = b.Control1Y.Evaluate(0, area, calcId) / h, x2 = b.Control2X.Evaluate(0, area, calcId) / w, y2 = b.Control2Y.Evaluate(0, area, calcId) / h;
						double x3 = b.EndPoint.XFormula.Evaluate(0, area, calcId) / w, y3 = b.EndPoint.YFormula.Evaluate(0, area, calcId) / h;
						// Flattened to 16 points at t = 1/16 to 1; t = 0 is the current point,
						// which is already in the list.
						for (int i = 1; i <= 16; i++)
						{
							double t = i / 16.0, u = 1 - t;
							unit.Add((float)(u * u * u * x + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3));
							unit.Add((float)(u * u * u * y + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3));
						}
						x = x3; y = y3;
					}
					else if (a != null)
					{
						double wR = a.Points[0].XFormula.Evaluate(0, area, calcId) / w, hR = a.Points[0].YFormula.Evaluate(0, area, calcId) / h;
						// Angles come in 60000ths of a degree, so 5400000 is 90 degrees, then
						// converted to radians.
						double st = a.Points[1].XFormula.Evaluate(0, area, calcId) / 60000 * Math.PI / 180, sw = a.Points[1].YFormula.Evaluate(0, area, calcId) / 60000 * Math.PI / 180;
						// The centre is set so that the current point lies on the ellipse at the
						// start angle.
						double cx = x - wR * Math.Cos(st), cy = y - hR * Math.Sin(st);
						for (int i = 1; i <= 16; i++)
						{
							x = cx + wR * Math.Cos(st + sw * i / 16); y = cy + hR * Math.Sin(st + sw * i / 16);
							unit.Add((float)x); unit.Add((float)y);
						}
					}
				}
				ShapeDrawer.DrawPolygon(g, xls, shape, r, shadow, scale, unit.ToArray());
			}
			return r;
		}
	}
}
