using System.Drawing;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// Places objects on the rendered sheet: where an anchor's cells lie on the page, in points.
	/// </summary>
	internal class TextStyle
	{
		private readonly ExcelFile xls;
		private readonly float scale;

		protected TextStyle() { }

		internal TextStyle(ExcelFile file, float hmul)
		{
			xls = file;
			scale = hmul;
		}

		private float ColX(int col, int firstCol, float left)
		{
			float x = left;
			for (int c = firstCol; c < col; c++) x += xls.GetColWidth(c, true) / ExcelMetrics.ColMult(xls) * 0.75f * scale;
			return x;
		}

		private float RowY(int row, int firstRow, float top)
		{
			float y = top;
			for (int r = firstRow; r < row; r++) y += xls.GetRowHeight(r, true) / 20f * scale;
			return y;
		}

		internal virtual RectangleF GetAnchorRect(TXlsCellRange range, RectangleF clientRect, TClientAnchor anchor)
		{
			float x1 = ColX(anchor.Col1, range.Left, clientRect.Left) + anchor.Dx1Points(xls) * scale;
			float y1 = RowY(anchor.Row1, range.Top, clientRect.Top) + anchor.Dy1Points(xls) * scale;
			float x2 = ColX(anchor.Col2, range.Left, clientRect.Left) + anchor.Dx2Points(xls) * scale;
			float y2 = RowY(anchor.Row2, range.Top, clientRect.Top) + anchor.Dy2Points(xls) * scale;
			return RectangleF.FromLTRB(x1, y1, x2, y2);
		}
	}

	/// <summary>
	/// An object drawn alone on its own canvas: its anchor covers the canvas bounds.
	/// </summary>
	internal class CanvasBounds : TextStyle
	{
		private readonly RectangleF bounds;

		internal CanvasBounds(RectangleF r)
		{
			bounds = r;
		}

		internal override RectangleF GetAnchorRect(TXlsCellRange range, RectangleF clientRect, TClientAnchor anchor)
		{
			return bounds;
		}
	}
}
