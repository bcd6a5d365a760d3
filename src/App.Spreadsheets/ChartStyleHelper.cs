using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// The shapes of the automatic markers of line charts, in the order Excel gives them to the series.
	/// </summary>
	internal enum MarkerType
	{
		Diamond,
		Square,
		Triangle,
		X,
		Star,
		Circle,
		Plus
	}

	/// <summary>
	/// Pens, brushes, number formats and markers of the parts of a chart. Automatic colors are Excel's chart colors of
	/// the workbook palette: fills from entry 17, lines from entry 25, one entry a series.
	/// </summary>
	internal static class ChartStyleHelper
	{
		/// <summary>
		/// Negative series numbers count as 0. Series 0 takes entry 17, series 39 takes entry 56,
		/// and series 40 wraps round to entry 1.
		/// </summary>
		private static Color AutoFillColor(ExcelFile xls, int seriesNumber)
		{
			return xls.GetColorPalette((16 + Math.Max(seriesNumber, 0)) % 56 + 1);
		}

		/// <summary>
		/// Series 0 takes entry 25, and series 32 wraps round to entry 1.
		/// </summary>
		private static Color AutoLineColor(ExcelFile xls, int seriesNumber)
		{
			return xls.GetColorPalette((24 + Math.Max(seriesNumber, 0)) % 56 + 1);
		}

		/// <summary>
		/// Callers must handle a null pen, which comes back when the line style is None. With no
		/// options or no known weight the width stays 0, which GDI+ draws as a one-pixel line.
		/// </summary>
		private static Pen CreatePen(ChartLineOptions line, Color color)
		{
			if (line != null && line.Style == TChartLineStyle.None) return null;
			float width = 0;
			if (line != null)
			{
				switch (line.LineWeight)
				{
					case TChartLineWeight.Narrow: width = 0.75f; break;
					case TChartLineWeight.Medium: width = 1.5f; break;
					case TChartLineWeight.Wide: width = 2.25f; break;
				}
			}
			Pen result = new Pen(color, width);
			if (line != null)
			{
				switch (line.Style)
				{
					case TChartLineStyle.Dash: result.DashStyle = DashStyle.Dash; break;
					case TChartLineStyle.Dot: result.DashStyle = DashStyle.Dot; break;
					case TChartLineStyle.DashDot: result.DashStyle = DashStyle.DashDot; break;
					case TChartLineStyle.DashDotDot: result.DashStyle = DashStyle.DashDotDot; break;
				}
			}
			return result;
		}

		private static Brush CreateBrush(ChartFillOptions fill, Color automatic)
		{
			// A missing or automatic fill uses the automatic color, and an empty one gives no
			// brush. Every pattern other than none or solid is drawn as a 50% hatch.
			if (fill == null || fill.Pattern == TChartPatternStyle.Automatic) return automatic.IsEmpty ? null : new SolidBrush(automatic);
			if (fill.Pattern == TChartPatternStyle.None) return null;
			if (fill.Pattern == TChartPatternStyle.Solid) return new SolidBrush(fill.FgColor);
			return new HatchBrush(HatchStyle.Percent50, fill.FgColor, fill.BgColor);
		}

		/// <summary>
		/// The first non-null value wins, so the point's settings override the series', and the
		/// series' override the group's.
		/// </summary>
		private static T First<T>(T a, T b, T c) where T : class
		{
			return a ?? b ?? c;
		}

		/// <summary>Brush of a series (or of a point of it), as the point, the series and the chart group set it.</summary>
		internal static Brush CreateSeriesBrush(ExcelFile xls, RectangleF bounds, TChartOptions options, ChartSeriesOptions groupOptions, ChartSeriesOptions seriesOptions, ChartSeriesOptions pointOptions, int seriesNumber)
		{
			ChartFillOptions fill = First(pointOptions == null ? null : pointOptions.FillOptions, seriesOptions == null ? null : seriesOptions.FillOptions, groupOptions == null ? null : groupOptions.FillOptions);
			return CreateBrush(fill, AutoFillColor(xls, seriesNumber));
		}

		/// <summary>Pen of a series: its line, or the border of its box when drawn as a marker.</summary>
		internal static Pen CreateSeriesPen(ExcelFile xls, TChartOptions options, ChartSeriesOptions groupOptions, ChartSeriesOptions seriesOptions, ChartSeriesOptions pointOptions, int seriesNumber, bool forMarker)
		{
			ChartLineOptions line = First(pointOptions == null ? null : pointOptions.LineOptions, seriesOptions == null ? null : seriesOptions.LineOptions, groupOptions == null ? null : groupOptions.LineOptions);
			if (line != null && !line.LineColor.IsEmpty) return CreatePen(line, line.LineColor);
			// A marker box without its own line color gets a black border, not the automatic
			// series color.
			if (forMarker) return CreatePen(line, Color.Black);
			// With no line options at all, the series line is a solid medium line in the automatic
			// color.
			return CreatePen(line ?? new ChartLineOptions(Color.Empty, TChartLineStyle.Solid, TChartLineWeight.Medium), AutoLineColor(xls, seriesNumber));
		}

		/// <summary>Brush of a frame; automatic gives defaultColor (none when it is empty).</summary>
		internal static Brush CreateFrameBrush(ExcelFile xls, RectangleF bounds, TChartFrameOptions frame, Color defaultColor)
		{
			return CreateBrush(frame == null ? null : frame.FillOptions, defaultColor);
		}

		/// <summary>Pen of a frame; automatic gives defaultColor (none when it is empty).</summary>
		internal static Pen CreateFramePen(ExcelFile xls, TChartFrameOptions frame, Color defaultColor)
		{
			ChartLineOptions line = frame == null ? null : frame.LineOptions;
			Color color = line == null || line.LineColor.IsEmpty ? defaultColor : line.LineColor;
			if (color.IsEmpty) return null;
			return CreatePen(line, color);
		}

		/// <summary>Pen of a line, or of defaultLine when it has none; black hairline when neither is set.</summary>
		internal static Pen CreateLinePen(ExcelFile xls, ChartLineOptions line, ChartLineOptions defaultLine)
		{
			line = line ?? defaultLine;
			return CreatePen(line, line == null || line.LineColor.IsEmpty ? Color.Black : line.LineColor);
		}

		/// <summary>The number format of a label: its own, else the one of its source cell, else the axis one.</summary>
		internal static string GetLabelFormat(string labelFormat, string sourceFormat, AxisSettings axis)
		{
			if (!string.IsNullOrEmpty(labelFormat)) return labelFormat;
			if (!string.IsNullOrEmpty(sourceFormat)) return sourceFormat;
			if (axis != null && !string.IsNullOrEmpty(axis.Format)) return axis.Format;
			return string.Empty;
		}

		/// <summary>The category of a point of a series with no categories: the axis value, else its number (1, 2, ...).</summary>
		internal static void GetAutoCategoryText(ExcelFile xls, AxisSettings axis, int pointIndex, double step, out Color color, out string categoryText)
		{
			color = ColorFactory.Empty;
			// Without an axis value the point is numbered from 1 by step. Index 3 with step 2
			// gives 7.
			object value = axis != null && axis.Values != null && pointIndex >= 0 && pointIndex < axis.Values.Length ? axis.Values[pointIndex] : pointIndex * step + 1;
			categoryText = TFlxNumberFormat.FormatValue(value, axis == null ? null : axis.Format, ref color, xls).ToString();
		}

		/// <summary>The automatic marker of a series: its shape and colors by series number.</summary>
		internal static void GetAutoMarker(ExcelFile xls, ChartSeries series, ChartSeriesOptions groupOptions, out Pen markerPen, out Brush markerBrush, out float markerSize, out MarkerType markerType, out LegendMarker marker, float fontScale)
		{
			Color color = AutoLineColor(xls, series.SeriesNumber);
			markerPen = new Pen(color, 0);
			markerBrush = new SolidBrush(color);
			markerSize = 5f * fontScale;
			// Shapes cycle by series number, so series 8 gets Square.
			markerType = (MarkerType)(Math.Max(series.SeriesNumber, 0) % 7);
			marker = null;
		}

		/// <summary>Draws a marker of size20 (points * 20) centered at center: the marker's picture, else its shape.</summary>
		internal static void DrawMarker(MirrorGraphics g, TPointF center, float size20, LegendMarker marker, MarkerType markerType, Pen pen, Brush brush, AxisSettings primaryAxis, AxisSettings secondaryAxis)
		{
			// h is half the side in points. A size20 of 100 is 5 points across, so h is 2.5.
			float h = size20 / 40f;
			float x = center.X;
			float y = center.Y;
			if (marker != null && marker.Image != null)
			{
				// A picture is drawn at its own size, centered, and size20 is ignored.
				g.DrawImage(primaryAxis, secondaryAxis, marker.Image, x - marker.MarkerWidth / 2, y - marker.MarkerHeight / 2, marker.MarkerWidth, marker.MarkerHeight);
				return;
			}
			switch (markerType)
			{
				case MarkerType.Square:
					g.DrawAndFillRectangle(primaryAxis, secondaryAxis, pen, brush, x - h, y - h, 2 * h, 2 * h);
					break;
				case MarkerType.Diamond:
					// The first point is repeated at the end to close the outline.
					g.DrawAndFillPolygon(primaryAxis, secondaryAxis, pen, brush, new TPointF[] { new TPointF(x, y - h), new TPointF(x + h, y), new TPointF(x, y + h), new TPointF(x - h, y), new TPointF(x, y - h) });
					break;
				case MarkerType.Triangle:
					g.DrawAndFillPolygon(primaryAxis, secondaryAxis, pen, brush, new TPointF[] { new TPointF(x, y - h), new TPointF(x + h, y + h), new TPointF(x - h, y + h), new TPointF(x, y - h) });
					break;
				case MarkerType.Circle:
					g.DrawAndFillBeziers(primaryAxis, secondaryAxis, pen, brush, ArcApproximator.CreateArcBezierPoints(x, y, h, h, 0, 0, Math.PI * 2));
					break;
				case MarkerType.Plus:
					g.DrawLine(primaryAxis, secondaryAxis, pen, x - h, y, x + h, y);
					g.DrawLine(primaryAxis, secondaryAxis, pen, x, y - h, x, y + h);
					break;
				case MarkerType.Star:
					g.DrawLine(primaryAxis, secondaryAxis, pen, x, y - h, x, y + h);
					g.DrawLine(primaryAxis, secondaryAxis, pen, x - h, y - h, x + h, y + h);
					g.DrawLine(primaryAxis, secondaryAxis, pen, x - h, y + h, x + h, y - h);
					break;
				// This branch also draws MarkerType.X.
				default:
					g.DrawLine(primaryAxis, secondaryAxis, pen, x - h, y - h, x + h, y + h);
					g.DrawLine(primaryAxis, secondaryAxis, pen, x - h, y + h, x + h, y - h);
					break;
			}
		}

		/// <summary>The chart area: its background and frame, white with a black border as Excel's default chart area; then the legend, the series of the bar groups and their data labels.</summary>
		internal static void DrawChart(ExcelChart chart, GraphicsContext g, ExcelFile xls, Support.FontCache fonts, TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float hmul)
		{
			if (shadow.Mode == RenderPhase.Hidden) return;
			g.DrawAndFillRectangle(Pens.Black, shadow.Mode == RenderPhase.Shadow ? Brushes.Gray : Brushes.White, r.X, r.Y, r.Width, r.Height);
			TChartOptions[] options = chart.GetChartOptions();
			// A shadow pass and a chart without options stop after the background box.
			if (shadow.Mode == RenderPhase.Shadow || options.Length == 0) return;
			ChartSeries[] series = new ChartSeries[chart.SeriesCount];
			// GetSeries takes one-based indexes.
			for (int i = 0; i < series.Length; i++) series[i] = chart.GetSeries(i + 1);
			LegendRenderer legend = new LegendRenderer(xls, g, chart, r, r, series, fonts, hmul, options);
			legend.CalculateBounds();
			legend.Draw();

			TChartLegend l = chart.GetChartLegend();
			// The plot is inset by 10% on each side. The legend then takes r.Width * l.Width /
			// 4000 more, so a width of 800 removes another 20%.
			RectangleF plot = RectangleF.Inflate(r, -r.Width / 10f, -r.Height / 10f);
			if (l != null && l.Placement == TChartLegendPos.Right) plot.Width -= r.Width * l.Width / 4000f;
			if (l != null && l.Placement == TChartLegendPos.Bottom) plot.Height -= r.Height * l.Height / 4000f;
			// Labels are collected in DrawBars and drawn only after every bar, so no bar covers
			// them.
			LabelMap labels = new LabelMap(new TDataLabel[0], options);
			for (int k = 0; k < options.Length; k++)
			{
				TBarChartOptions bar = options[k] as TBarChartOptions;
				if (bar != null) DrawBars(xls, g, plot, bar, series, k, labels);
			}
			new DataLabelRenderer(xls, g, chart, plot, r, fonts, hmul, options, series, new MirrorGraphics(g, plot, r)).DrawLabels(new TDataLabel[0], labels, null, null);
		}

		/// <summary>Places the label of a point of a series, from the series' (or its group's) label, at anchor: centered above a column, right of a bar.</summary>
		private static void PlaceLabel(LabelMap labels, ChartSeries series, int pointIndex, RectangleF plot, RectangleF box, bool horizontal)
		{
			LabelCollection points = labels.GetLabelSeries(series.SeriesIndex, series.ChartOptionsIndex);
			// Index -1 holds the series-level label that serves as the template. A point that has
			// its own label, or a series with no template, is left alone.
			if (points == null || points[pointIndex] != null || points[-1] == null) return;
			// The template is cloned so that changing the position of one point does not move the
			// others.
			LabelPlacement placement = (LabelPlacement)points[-1].Clone();
			placement.DataLabel.DataPointIndex = pointIndex;
			if (horizontal)
			{
				placement.Position = new RectangleF(box.Right, (box.Top + box.Bottom) / 2f, DataLabelRenderer.GetMaxLabelWidth(plot), 0);
				placement.VerticalAnchor = LabelVerticalAnchor.DA_MIDDLE;
			}
			else
			{
				placement.Position = new RectangleF((box.Left + box.Right) / 2f, box.Top, 0, 0);
				placement.HorizontalAnchor = LabelHorizontalAnchor.DA_CENTER;
				placement.VerticalAnchor = LabelVerticalAnchor.DA_BOTTOM;
			}
			placement.AnchorPoint = new TPointF(placement.Position.X, placement.Position.Y);
			points.Add(pointIndex, placement);
		}

		/// <summary>The series of a bar group as columns (bars when horizontal) from 0 to their values, side by side or stacked.</summary>
		private static void DrawBars(ExcelFile xls, GraphicsContext g, RectangleF plot, TBarChartOptions bar, ChartSeries[] series, int optionsIndex, LabelMap labels)
		{
			ChartSeries[] group = Array.FindAll(series, s => s.ChartOptionsIndex == optionsIndex && s.DataValues != null);
			if (group.Length == 0) return;
			bool stacked = bar.StackedMode != TStackedMode.None;
			int points = 0;
			foreach (ChartSeries s in group) points = Math.Max(points, s.DataValues.Length);
			double[] sums = new double[points];
			double max = 0;
			foreach (ChartSeries s in group)
				for (int j = 0; j < s.DataValues.Length; j++)
				{
					// Non-numeric and negative values count as 0 and get zero-length bars.
					double v = s.DataValues[j] is double ? Math.Max(0, (double)s.DataValues[j]) : 0;
					// Stacked groups scale to the largest category sum, and side-by-side groups to
					// the largest single value.
					sums[j] = stacked ? sums[j] + v : Math.Max(sums[j], v);
					max = Math.Max(max, sums[j]);
				}
			// Nothing is drawn when every value is 0, which also avoids dividing by max.
			if (max <= 0 || points == 0) return;
			float slot = (bar.Horizontal ? plot.Height : plot.Width) / points;
			float length = bar.Horizontal ? plot.Width : plot.Height;
			// For example, a 100-wide slot with a gap of 150 and two side-by-side series gives
			// bars 20 wide.
			float thickness = slot / (1 + bar.CategoriesGap / 100f) / (stacked ? 1 : group.Length);
			double[] bases = new double[points];
			for (int i = 0; i < group.Length; i++)
				for (int j = 0; j < group[i].DataValues.Length; j++)
				{
					double v = group[i].DataValues[j] is double ? Math.Max(0, (double)group[i].DataValues[j]) : 0;
					float from = (float)(bases[j] / max * length), size = (float)(v / max * length);
					// The group is centered in its slot. With the example above it starts at 30,
					// and the second series starts at 50.
					float across = slot * j + (slot - thickness * (stacked ? 1 : group.Length)) / 2f + (stacked ? 0 : thickness * i);
					// The base grows only after from is taken, so the next series starts on top of
					// this one.
					if (stacked) bases[j] += v;
					RectangleF box = bar.Horizontal ? new RectangleF(plot.Left + from, plot.Top + across, size, thickness) : new RectangleF(plot.Left + across, plot.Bottom - from - size, thickness, size);
					// Options[-1] is the series' own settings and Options[j] is the point's.
					// forMarker gives a black border when no line color is set.
					using (Pen pen = CreateSeriesPen(xls, bar, bar.SeriesOptions, group[i].Options[-1], group[i].Options[j], group[i].SeriesNumber, true))
					using (Brush brush = CreateSeriesBrush(xls, box, bar, bar.SeriesOptions, group[i].Options[-1], group[i].Options[j], group[i].SeriesNumber))
						g.DrawAndFillRectangle(pen, brush, box.X, box.Y, box.Width, box.Height);
					PlaceLabel(labels, group[i], j, plot, box, bar.Horizontal);
				}
		}
	}
}
