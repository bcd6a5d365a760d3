/*
 * Wraps a GraphicsContext so that shapes, lines, images and text positions are reflected inside
 * MirrorFrame before they are drawn. Each drawing method passes its coordinates through MirrorX
 * and MirrorY. These ask the primary axis first and try the secondary axis only when the primary
 * does not claim that direction. An axis with AutoMaximum set claims horizontal reflection, and
 * one without it claims vertical reflection. The coordinate only moves when the claiming axis also
 * has HasCustomFrame, and widths and heights always pass through unchanged.
 */
namespace App.Spreadsheets
{
	internal sealed class MirrorGraphics
	{
		internal GraphicsContext Surface;

		/// <summary>
		/// Region of reflection: on the chosen direction, a span is flipped about the centre of
		/// this rectangle.
		/// </summary>
		internal System.Drawing.RectangleF MirrorFrame;

		internal System.Drawing.RectangleF PrintArea;

		internal MirrorGraphics(GraphicsContext surface, System.Drawing.RectangleF mirrorFrame, System.Drawing.RectangleF printArea)
		{
			Surface = surface;
			MirrorFrame = mirrorFrame;
			PrintArea = printArea;
		}

		/// <summary>
		/// Text size does not depend on where the text is placed, so measuring needs no mirroring.
		/// </summary>
		internal System.Drawing.SizeF MeasureString(string text, System.Drawing.Font font)
		{
			return Surface.MeasureString(text, font);
		}

		/// <summary>
		/// Returns true whenever the axis claims the horizontal direction, even if it leaves the
		/// position alone, so MirrorX then skips the secondary axis. The flip keeps the distance to
		/// the opposite edge: with Left 10, Right 110, position 20 and size 30, the new position is
		/// 10 + 110 - 20 - 30 = 70, so the span 20..50 becomes 70..100.
		/// </summary>
		internal bool TryMirrorX(AxisSettings axis, ref float position, float size)
		{
			if (axis != null && axis.AutoMaximum)
			{
				if (axis.HasCustomFrame)
				{
					position = MirrorFrame.Left + MirrorFrame.Right - position - size;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The primary axis wins, and the secondary is tried only when the primary is null or does
		/// not claim the horizontal direction. If neither claims it, the position comes back
		/// unchanged.
		/// </summary>
		internal float MirrorX(AxisSettings primaryAxis, AxisSettings secondaryAxis, float position, float size)
		{
			if (!TryMirrorX(primaryAxis, ref position, size))
			{
				TryMirrorX(secondaryAxis, ref position, size);
			}
			return position;
		}

		/// <summary>
		/// Same reflection vertically, but claimed by an axis whose AutoMaximum is false. A null
		/// axis claims neither direction.
		/// </summary>
		internal bool TryMirrorY(AxisSettings axis, ref float position, float size)
		{
			if (axis != null && !axis.AutoMaximum)
			{
				if (axis.HasCustomFrame)
				{
					position = MirrorFrame.Top + MirrorFrame.Bottom - position - size;
				}
				return true;
			}
			return false;
		}

		internal float MirrorY(AxisSettings primaryAxis, AxisSettings secondaryAxis, float position, float size)
		{
			if (!TryMirrorY(primaryAxis, ref position, size))
			{
				TryMirrorY(secondaryAxis, ref position, size);
			}
			return position;
		}

		internal void MirrorRectangle(AxisSettings primaryAxis, AxisSettings secondaryAxis, ref System.Drawing.RectangleF bounds)
		{
			// Each coordinate uses the rectangle's own extent, so the result covers the mirror
			// image of the original area.
			bounds.X = MirrorX(primaryAxis, secondaryAxis, bounds.Left, bounds.Width);
			bounds.Y = MirrorY(primaryAxis, secondaryAxis, bounds.Top, bounds.Height);
		}

		/// <summary>
		/// Mirrors a laid-out text block: the block moves vertically as a whole, and each line's X
		/// is reflected using that line's own drawn width. lineX must not be longer than lines.
		/// </summary>
		internal void MirrorTextLayout(AxisSettings primaryAxis, AxisSettings secondaryAxis, ref System.Drawing.RectangleF bounds, ref float[] lineX, ref float[] lineY, TextLineList lines, float offsetFactor, float widthFactor)
		{
			float oldY = bounds.Y;
			bounds.Y = MirrorY(primaryAxis, secondaryAxis, bounds.Y, bounds.Height);
			// Lines are shifted by the block's vertical move rather than reflected one by one, so
			// their top-to-bottom order is kept.
			for (int i = 0; i < lineY.Length; i++)
			{
				lineY[i] = lineY[i] + (bounds.Y - oldY);
			}
			for (int j = 0; j < lineX.Length; j++)
			{
				// The extent used for the flip is the line's text width scaled by widthFactor,
				// minus its height scaled by offsetFactor.
				lineX[j] = MirrorX(primaryAxis, secondaryAxis, lineX[j], lines[j].TextWidth * widthFactor - lines[j].TextHeight * offsetFactor);
			}
			bounds.X = MirrorX(primaryAxis, secondaryAxis, bounds.X, bounds.Width);
		}

		internal void FillRectangle(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Brush brush, System.Drawing.RectangleF rect)
		{
			// Only the corner moves. Width and height pass through unchanged because the flip
			// already subtracts the size.
			Surface.FillRectangle(brush, MirrorX(primaryAxis, secondaryAxis, rect.Left, rect.Width), MirrorY(primaryAxis, secondaryAxis, rect.Top, rect.Height), rect.Width, rect.Height);
		}

		internal void FillRectangle(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Brush brush, float x, float y, float width, float height)
		{
			Surface.FillRectangle(brush, MirrorX(primaryAxis, secondaryAxis, x, width), MirrorY(primaryAxis, secondaryAxis, y, height), width, height);
		}

		internal void DrawAndFillRectangle(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Pen pen, System.Drawing.Brush brush, float x, float y, float width, float height)
		{
			Surface.DrawAndFillRectangle(pen, brush, MirrorX(primaryAxis, secondaryAxis, x, width), MirrorY(primaryAxis, secondaryAxis, y, height), width, height);
		}

		internal void DrawImage(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Image image, float x, float y, float width, float height)
		{
			// A null image draws nothing. Otherwise the whole source image is drawn into the
			// mirrored rectangle.
			if (image != null)
			{
				Surface.DrawImage(image, new System.Drawing.RectangleF(MirrorX(primaryAxis, secondaryAxis, x, width), MirrorY(primaryAxis, secondaryAxis, y, height), width, height), new System.Drawing.RectangleF(0f, 0f, image.Width, image.Height), -1L, 0, 65536, 0, FlexCel.Core.ColorFactory.Empty, null);
			}
		}

		internal void DrawLine(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Pen pen, float x1, float y1, float x2, float y2)
		{
			// Endpoints are reflected as points with zero size, so each end lands at its own
			// mirror image and the line keeps its length.
			Surface.DrawLine(pen, MirrorX(primaryAxis, secondaryAxis, x1, 0f), MirrorY(primaryAxis, secondaryAxis, y1, 0f), MirrorX(primaryAxis, secondaryAxis, x2, 0f), MirrorY(primaryAxis, secondaryAxis, y2, 0f));
		}

		internal void DrawAndFillBeziers(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Pen pen, System.Drawing.Brush brush, FlexCel.Core.TPointF[] points)
		{
			// The caller's array is passed on as is unless an axis has a custom frame. In that
			// case a new array is filled, so the caller's points are not changed.
			FlexCel.Core.TPointF[] array = points;
			if (primaryAxis != null && primaryAxis.HasCustomFrame || secondaryAxis != null && secondaryAxis.HasCustomFrame)
			{
				array = new FlexCel.Core.TPointF[points.Length];
				for (int i = 0; i < points.Length; i++)
				{
					array[i] = new FlexCel.Core.TPointF(MirrorX(primaryAxis, secondaryAxis, points[i].X, 0f), MirrorY(primaryAxis, secondaryAxis, points[i].Y, 0f));
				}
			}
			Surface.DrawAndFillBeziers(pen, brush, array);
		}

		internal void DrawAndFillPolygon(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Pen pen, System.Drawing.Brush brush, FlexCel.Core.TPointF[] points)
		{
			// Same copy-on-mirror rule as for the Bezier points.
			FlexCel.Core.TPointF[] array = points;
			if (primaryAxis != null && primaryAxis.HasCustomFrame || secondaryAxis != null && secondaryAxis.HasCustomFrame)
			{
				array = new FlexCel.Core.TPointF[points.Length];
				for (int i = 0; i < points.Length; i++)
				{
					array[i] = new FlexCel.Core.TPointF(MirrorX(primaryAxis, secondaryAxis, points[i].X, 0f), MirrorY(primaryAxis, secondaryAxis, points[i].Y, 0f));
				}
			}
			Surface.DrawAndFillPolygon(pen, brush, array);
		}

		internal void DrawLines(AxisSettings primaryAxis, AxisSettings secondaryAxis, System.Drawing.Pen pen, FlexCel.Core.TPointF[] points)
		{
			// Same copy-on-mirror rule as for the Bezier points.
			FlexCel.Core.TPointF[] array = points;
			if (primaryAxis != null && primaryAxis.HasCustomFrame || secondaryAxis != null && secondaryAxis.HasCustomFrame)
			{
				array = new FlexCel.Core.TPointF[points.Length];
				for (int i = 0; i < points.Length; i++)
				{
					array[i] = new FlexCel.Core.TPointF(MirrorX(primaryAxis, secondaryAxis, points[i].X, 0f), MirrorY(primaryAxis, secondaryAxis, points[i].Y, 0f));
				}
			}
			Surface.DrawLines(pen, array);
		}
	}
}
