using System.Drawing;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// WordArt: the text of the shape filled with the shape's fill color, sized to the height of its bounds.
	/// </summary>
	internal static class ShapeEffects
	{
		internal static void DrawWordArt(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			if (shadow.Mode == RenderPhase.Hidden || shape.Text == null) return;
			TFlxFont font = new TFlxFont();
			font.Name = "Arial";
			font.Size20 = (int)(r.Height / scale * 20 * 0.75f);
			Color color;
			using (Pen p = ShapeDrawer.CreateLinePen(shape, xls, shadow, true)) color = p.Color;
			FontStyleMetrics fs = new FontStyleMetrics(TFlxFontStyles.None);
			HorizontalAlign ha = HorizontalAlign.Center;
			RectangleF bounds = r;
			RectangleHelper.DrawText(xls, g, null, scale, false, null, -1, -1, ref r, ref bounds, null, true, false, 0, false, false, THFlxAlignment.center, TVFlxAlignment.center, 0, true, font, ref color, ref fs, ref ha, CalcMode.Center, 0, shape.Text, false, true, 0, null);
		}
	}

	/// <summary>
	/// Shapes read with a DrawingML geometry: drawn as their outline polygon with the shape's fill and line.
	/// </summary>
	internal static class ShapeGeometryRenderer
	{
		internal static RectangleF Draw(GraphicsContext g, ExcelFile xls, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float scale)
		{
			return ShapeDrawer.DrawCustomShape(g, xls, shape, r, shadow, clippingStyle, scale);
		}
	}
}
