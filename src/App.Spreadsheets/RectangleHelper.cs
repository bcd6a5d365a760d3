using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// Turns the alignment and rotation of an Excel text into the modes TextLayoutHelper lays it out with.
	/// </summary>
	internal static class RectangleHelper
	{
		/// <summary>
		/// The angle of an Excel text rotation: 0..90 counterclockwise, 91..180 clockwise (90 - rotation), 255 vertical.
		/// </summary>
		internal static float GetTextAngle(int rotation, out bool vertical)
		{
			vertical = rotation == 255;
			// Any value outside 0..180 other than 255 gives no rotation.
			if (vertical || rotation < 0 || rotation > 180) return 0;
			if (rotation <= 90) return rotation;
			// Example: 135 gives -45.
			return 90 - rotation;
		}

		/// <summary>
		/// The horizontal mode of an alignment; general alignment leaves it to the value.
		/// </summary>
		internal static void GetHorizontalAlign(THFlxAlignment hAlign, ref HorizontalAlign align, out bool generalAlign)
		{
			// align is passed by ref so general alignment can keep the caller's value. Every
			// alignment not listed, left included, becomes Left.
			generalAlign = hAlign == THFlxAlignment.general;
			switch (hAlign)
			{
				case THFlxAlignment.right:
					align = HorizontalAlign.Right;
					break;
				case THFlxAlignment.center:
				case THFlxAlignment.center_across_selection:
					align = HorizontalAlign.Center;
					break;
				case THFlxAlignment.general:
					break;
				default:
					align = HorizontalAlign.Left;
					break;
			}
		}

		/// <summary>
		/// The vertical mode of an alignment; justified and distributed texts start at the top.
		/// </summary>
		internal static void GetVerticalAlign(TVFlxAlignment vAlign, float angle, ref CalcMode mode)
		{
			switch (vAlign)
			{
				case TVFlxAlignment.top:
				case TVFlxAlignment.justify:
				case TVFlxAlignment.distributed:
					mode = CalcMode.Top;
					break;
				case TVFlxAlignment.center:
					mode = CalcMode.Center;
					break;
				// Any alignment not listed, bottom included, gives Bottom.
				default:
					mode = CalcMode.Bottom;
					break;
			}
		}

		/// <summary>
		/// Draws the lines of a text inside textRect with the cell-style alignment, in the font and color given.
		/// </summary>
		internal static void DrawText(ExcelFile xls, GraphicsContext g, Support.FontCache fonts, float hmul, bool drawFormulas, TextStyle style, int row, int col,
			ref System.Drawing.RectangleF textRect, ref System.Drawing.RectangleF bounds, object format, bool clip, bool multiLine, int indent, bool wrap, bool vertical,
			THFlxAlignment ha, TVFlxAlignment va, float angle, bool wordArt, TFlxFont font, ref System.Drawing.Color color, ref FontStyleMetrics fs,
			ref HorizontalAlign align, CalcMode vAlign, int spacing, TRichString text, bool isNumber, bool firstPass, int textIndent, object links)
		{
			// Null or empty text draws nothing, and no font or brush is created.
			if (text == null || text.Value == null || text.Value.Length == 0) return;
			// Carriage returns are dropped so "\r\n" and "\n" both break lines and no "\r" is
			// measured.
			string[] lines = text.Value.Replace("\r", string.Empty).Split('\n');
			using (System.Drawing.Font f = new System.Drawing.Font(font.Name, font.Size20 / 20f * hmul))
			using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(color))
			{
				float lineHeight = g.MeasureString("Mg", f).Height;
				float y = textRect.Top;
				// The block height is the line count times the height of "Mg". Center splits the
				// spare height evenly.
				if (va == TVFlxAlignment.center) y += (textRect.Height - lineHeight * lines.Length) / 2;
				else if (va == TVFlxAlignment.bottom) y = textRect.Bottom - lineHeight * lines.Length;
				foreach (string line in lines)
				{
					float w = g.MeasureString(line, f).Width;
					float x = ha == THFlxAlignment.center ? textRect.Left + (textRect.Width - w) / 2 : ha == THFlxAlignment.right ? textRect.Right - w : textRect.Left;
					// y advances before each draw, so the first line is drawn one line height
					// below the starting y.
					y += lineHeight;
					g.DrawString(line, f, brush, x, y);
				}
			}
		}
	}
}
