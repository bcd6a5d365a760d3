/*
 * Draws chart data labels and free-standing linked labels over the plot area. DrawLabels is the
 * entry point: labels not tied to data points go through DrawLabel, and each series' placements
 * come from the LabelMap and go to RenderLabel. RenderLabel picks the font and asks
 * FormatLabelText for the text. It then lays the text out, shifts it by the anchors and mirrors it
 * for custom axis frames. Last it draws the frame, the text and any leader line, in that order.
 * Positions stored on labels are read in 1/4000 of the plot rectangle.
 */
using FlexCel.Core;
using System;
using System.Drawing;

namespace App.Spreadsheets
{
	internal class DataLabelRenderer : ChartPartRenderer
	{
		/// <summary>
		/// Indexed by series position; both a label's SeriesIndex and the loop index in DrawLabels
		/// point into this array.
		/// </summary>
		private ChartSeries[] series;

		/// <summary>
		/// Used only when an axis has a custom frame, to flip the label rectangle and its text
		/// layout.
		/// </summary>
		private MirrorGraphics mirror;

		internal DataLabelRenderer(ExcelFile workbook, GraphicsContext graphics, ExcelChart chart, RectangleF plotBounds, RectangleF chartBounds, Support.FontCache fontProvider, float fontScale, TChartOptions[] chartOptions, ChartSeries[] chartSeries, MirrorGraphics mirrorGraphics)
			: base(workbook, graphics, chart, plotBounds, chartBounds, fontProvider, fontScale, chartOptions)
		{
			series = chartSeries;
			mirror = mirrorGraphics;
		}

		/// <summary>
		/// A null labels array returns at once, so the series labels held in labelMap are not drawn
		/// either.
		/// </summary>
		internal void DrawLabels(TDataLabel[] labels, LabelMap labelMap, AxisSettings[] horizontalAxes, AxisSettings[] verticalAxes)
		{
			if (labels == null)
			{
				return;
			}
			for (int i = 0; i < labels.Length; i++)
			{
				// Data-point labels are skipped here because LabelMap already holds them and the
				// series loop below draws them.
				if (labels[i].LinkedTo != TLinkOption.DataLabel)
				{
					DrawLabel(labels[i]);
				}
			}
			for (int j = 0; j < series.Length; j++)
			{
				// GetLabelSeries may build and cache this series' collection from the
				// chart-options defaults on its first call.
				LabelCollection seriesLabels = labelMap.GetLabelSeries(j, series[j].ChartOptionsIndex);
				if (seriesLabels == null)
				{
					continue;
				}
				// Keys run from 0 up to MaxIndex; the indexer returns null for gaps, and those are
				// skipped.
				for (int k = 0; k <= seriesLabels.MaxIndex; k++)
				{
					LabelPlacement placement = seriesLabels[k];
					if (placement != null && !placement.DataLabel.LabelOptions.Deleted && placement.DataLabel.SeriesIndex < series.Length)
					{
						TFlxChartFont defaultLabelFont = Chart.DefaultLabelFont;
						int seriesIndex = placement.DataLabel.SeriesIndex;
						// A negative series index on the stored label falls back to the series
						// this loop is on.
						if (seriesIndex < 0)
						{
							seriesIndex = j;
						}
						// Distance goes in as RenderLabel's percent argument, which
						// FormatLabelText formats for the percent part.
						RenderLabel(placement.DataLabel, seriesIndex, placement.Position, k, placement.Distance, placement.HorizontalAnchor, placement.VerticalAnchor, placement.HorizontalFactor, placement.VerticalFactor, placement, placement.HorizontalAxis, placement.VerticalAxis, defaultLabelFont);
					}
				}
			}
		}

		/// <summary>
		/// Returns null when LabelOptions is null or its data type is neither Manual nor
		/// SeriesInfo, and RenderLabel then draws nothing.
		/// </summary>
		internal TRichString FormatLabelText(AxisSettings axis, TDataLabel label, int seriesIndex, int pointIndex, double percent)
		{
			Color color = ColorFactory.Empty;
			switch (label.LabelOptions?.DataType)
			{
			case TLabelDataValue.Manual:
			{
				object[] labelValues = label.LabelValues;
				if (labelValues == null || labelValues.Length == 0)
				{
					return null;
				}
				// Manual text uses only the first value: rich text is returned as it is, and
				// anything else is formatted with the label's number format.
				TRichString richText = labelValues[0] as TRichString;
				if (!(richText != null))
				{
					return TFlxNumberFormat.FormatValue(labelValues[0], label.NumberFormat, ref color, Workbook);
				}
				return richText;
			}
			case TLabelDataValue.SeriesInfo:
			{
				// Labels linked to the chart title show just the series title value, formatted
				// with an empty format.
				if (label.LinkedTo == TLinkOption.ChartTitle)
				{
					object titleValue = series[seriesIndex].TitleValue;
					if (titleValue == null)
					{
						return null;
					}
					return TFlxNumberFormat.FormatValue(titleValue, string.Empty, ref color, Workbook);
				}
				// Parts are joined with "; " unless LabelOptions gives its own separator. Every
				// enabled part after the first adds the separator, even when its own value turns
				// out to be missing.
				TRichString separator = new TRichString("; ");
				if (label.LabelOptions.Separator != null)
				{
					separator = new TRichString(label.LabelOptions.Separator);
				}
				TRichString result = null;
				if (label.LabelOptions.ShowSeriesName)
				{
					if (result == null)
					{
						result = new TRichString();
					}
					else
					{
						result += separator;
					}
					// A null title becomes the numbered default from
					// LegendRenderer.GetSeriesTitle; an out-of-range series index adds nothing.
					object title = (seriesIndex >= 0 && seriesIndex < series.Length) ? LegendRenderer.GetSeriesTitle(series[seriesIndex].TitleValue, series[seriesIndex].SeriesNumber) : null;
					if (title != null)
					{
						string titleFormat = ChartStyleHelper.GetLabelFormat(string.Empty, null, axis);
						result += TFlxNumberFormat.FormatValue(title, titleFormat, ref color, Workbook);
					}
				}
				if (label.LabelOptions.ShowCategories)
				{
					if (result == null)
					{
						result = new TRichString();
					}
					else
					{
						result += separator;
					}
					if (seriesIndex >= 0 && seriesIndex < series.Length)
					{
						object[] categoriesValues = series[seriesIndex].CategoriesValues;
						object category = null;
						// Without category values, the category text is generated from the point
						// index through the axis; otherwise the point index must fall inside the
						// array.
						if (categoriesValues == null)
						{
							ChartStyleHelper.GetAutoCategoryText(Workbook, axis, pointIndex, 1.0, out color, out var categoryText);
							category = categoryText;
						}
						else if (pointIndex >= 0 && pointIndex < categoriesValues.Length)
						{
							category = categoriesValues[pointIndex];
						}
						if (category != null)
						{
							string categoryFormat = null;
							string[] categoriesFormats = series[seriesIndex].CategoriesFormats;
							if (categoriesFormats != null && pointIndex >= 0 && pointIndex < categoriesFormats.Length)
							{
								categoryFormat = categoriesFormats[pointIndex];
							}
							string categoryExcelFormat = null;
							// When percents are shown, the category and the value are formatted
							// with a null format instead of the label or cell format.
							if (!label.LabelOptions.ShowPercents)
							{
								categoryExcelFormat = ChartStyleHelper.GetLabelFormat(label.NumberFormat, categoryFormat, axis);
							}
							result += TFlxNumberFormat.FormatValue(category, categoryExcelFormat, ref color, Workbook);
						}
					}
				}
				if (label.LabelOptions.ShowValues)
				{
					if (result == null)
					{
						result = new TRichString();
					}
					else
					{
						result += separator;
					}
					if (seriesIndex >= 0 && seriesIndex < series.Length)
					{
						object[] dataValues = series[seriesIndex].DataValues;
						if (dataValues != null && pointIndex >= 0 && pointIndex < dataValues.Length)
						{
							string valueFormat = null;
							string[] dataFormats = series[seriesIndex].DataFormats;
							if (dataFormats != null && pointIndex >= 0 && pointIndex < dataFormats.Length)
							{
								valueFormat = dataFormats[pointIndex];
							}
							string valueExcelFormat = null;
							if (!label.LabelOptions.ShowPercents)
							{
								valueExcelFormat = ChartStyleHelper.GetLabelFormat(label.NumberFormat, valueFormat, axis);
							}
							result += TFlxNumberFormat.FormatValue(dataValues[pointIndex], valueExcelFormat, ref color, Workbook);
						}
					}
				}
				if (label.LabelOptions.ShowPercents)
				{
					// Percent joins with a line break only when categories are on and values are
					// off, for example "East" with "25%" on the next line; in every other case it
					// uses the separator.
					result = ((result == null) ? new TRichString() : ((!label.LabelOptions.ShowCategories || label.LabelOptions.ShowValues) ? (result + separator) : (result + new TRichString("\n"))));
					string percentFormat = ChartStyleHelper.GetLabelFormat(label.NumberFormat, null, axis);
					// An empty or null format falls back to "0%", so 0.25 would show as 25%.
					if (percentFormat == null || percentFormat.Length == 0)
					{
						percentFormat = "0%";
					}
					result += TFlxNumberFormat.FormatValue(percent, percentFormat, ref color, Workbook);
				}
				return result;
			}
			default:
				return null;
			}
		}

		/// <summary>
		/// Converts the label's X and Y, given in 1/4000 of the plot size, to a point: X = 1000 on
		/// a plot at left 40 and 400 wide gives 140.
		/// </summary>
		private RectangleF GetTextRect(TDataLabel label, float width, float height)
		{
			_ = label.LabelOptions?.Position;
			return new RectangleF(PlotBounds.Left + PlotBounds.Width * label.TextOptions.X / 4000f, PlotBounds.Top + PlotBounds.Height * label.TextOptions.Y / 4000f, width, height);
		}

		/// <summary>
		/// Caps label width at a fifth of the area, e.g. 100 for a 500-wide plot.
		/// </summary>
		internal static float GetMaxLabelWidth(RectangleF area)
		{
			return area.Width / 5f;
		}

		/// <summary>
		/// Uses the same 1/4000 placement as GetTextRect but on any area, with the width capped by
		/// GetMaxLabelWidth and the height taken from the whole area.
		/// </summary>
		internal static RectangleF CalculateLabelRect(RectangleF area, TDataLabel label)
		{
			RectangleF result = new RectangleF(area.Left + area.Width * label.TextOptions.X / 4000f, area.Top + area.Height * label.TextOptions.Y / 4000f, GetMaxLabelWidth(area), area.Height);
			return result;
		}

		/// <summary>
		/// Only labels in MDPARENT mode that are not fixed move. X1 and Y1 are offsets in 1/1000 of
		/// the area, times the scale: width 500, X1 200 and scale 1 add 100. The result is then
		/// clamped inside bounds. Returns true only when this adjustment ran.
		/// </summary>
		internal static bool ClampLabelPosition(RectangleF bounds, RectangleF area, LabelPlacement placement, bool fixedPosition, float horizontalScale, float verticalScale)
		{
			TChartLabelPosition position = placement.DataLabel.TextOptions.Position;
			if (position.TopLeftMode == TChartLabelPositionMode.MDPARENT)
			{
				if (!fixedPosition)
				{
					placement.Position.X += horizontalScale * area.Width * position.X1 / 1000f;
					if (placement.Position.X < bounds.X)
					{
						placement.Position.X = bounds.X;
					}
					if (placement.Position.X > bounds.Right)
					{
						placement.Position.X = bounds.Right;
					}
					placement.Position.Y += verticalScale * area.Height * position.Y1 / 1000f;
					if (placement.Position.Y < bounds.Y)
					{
						placement.Position.Y = bounds.Y;
					}
					if (placement.Position.Y > bounds.Bottom)
					{
						placement.Position.Y = bounds.Bottom;
					}
					return true;
				}
				return false;
			}
			return false;
		}

		internal void DrawLabel(TDataLabel label)
		{
			if (label != null && (label.LabelOptions == null || !label.LabelOptions.Deleted))
			{
				RectangleF rect = GetTextRect(label, PlotBounds.Width, PlotBounds.Height);
				// The width runs from the label's left edge to 10 units short of the plot's right
				// edge.
				rect.Width = PlotBounds.Right - rect.Left - 10f;
				// Standalone labels anchor at top-left with zero factors, so RenderLabel keeps the
				// text's left and top edges where GetTextRect put them. With no axes and no
				// placement, there is no mirroring and no leader line.
				RenderLabel(label, label.SeriesIndex, rect, 0, 0.0, LabelHorizontalAnchor.DA_LEFT, LabelVerticalAnchor.DA_TOP, 0.0, 0.0, null, null, null, null);
			}
		}

		internal void RenderLabel(TDataLabel label, int seriesIndex, RectangleF bounds, int pointIndex, double percent, LabelHorizontalAnchor horizontalAnchor, LabelVerticalAnchor verticalAnchor, double horizontalFactor, double verticalFactor, LabelPlacement placement, AxisSettings horizontalAxis, AxisSettings verticalAxis, TFlxChartFont defaultFont)
		{
			if (label == null)
			{
				return;
			}
			int rotation = 0;
			// With anchors other than left or top, the given point is not the text's corner, so
			// the box is resized to a fifth of the plot width or the full plot height before
			// layout.
			if (horizontalAnchor != LabelHorizontalAnchor.DA_LEFT)
			{
				bounds.Width = GetMaxLabelWidth(PlotBounds);
			}
			if (verticalAnchor != LabelVerticalAnchor.DA_TOP)
			{
				bounds.Height = PlotBounds.Height;
			}
			THFlxAlignment halign = THFlxAlignment.center;
			TVFlxAlignment valign = TVFlxAlignment.center;
			if (label.TextOptions != null)
			{
				halign = label.TextOptions.HAlign;
				valign = label.TextOptions.VAlign;
				rotation = label.TextOptions.Rotation;
			}
			// An explicit text font is scaled by FontScale alone. Otherwise the passed default
			// font, or the chart's default font, is also scaled by its own Scale.
			Font font;
			if (label.TextOptions != null && label.TextOptions.Font != null)
			{
				font = FontProvider.GetFont(label.TextOptions.Font.Font, FontScale);
			}
			else
			{
				TFlxChartFont labelFont = Chart.DefaultLabelFont;
				if (defaultFont != null)
				{
					labelFont = defaultFont;
				}
				font = FontProvider.GetFont(labelFont.Font, (float)labelFont.Scale * FontScale);
			}
			// No axis is passed here, so GetLabelFormat and the auto category text get a null
			// axis.
			TRichString text = FormatLabelText(null, label, seriesIndex, pointIndex, percent);
			if (text == null)
			{
				return;
			}
			bool useTopLeftLabels;
			// Rotation becomes an angle in degrees; its sine and cosine feed the position and
			// mirror maths below.
			float angle = RectangleHelper.GetTextAngle(rotation, out useTopLeftLabels);
			float sinAngle = (float)Math.Sin(angle * Math.PI / 180.0);
			float cosAngle = (float)Math.Cos(angle * Math.PI / 180.0);
			HorizontalAlign horizontalAlign = HorizontalAlign.TA_DEFAULT;
			CalcMode calcMode = CalcMode.Default;
			RectangleHelper.GetHorizontalAlign(halign, ref horizontalAlign, out var alignFlag);
			RectangleHelper.GetVerticalAlign(valign, angle, ref calcMode);
			TextLayoutHelper.LayoutText(Graphics, FontProvider, FontScale, bounds, 0f, true, angle, useTopLeftLabels, text, font, null, out var size, out var lines, out var lineOffsets);
			if (lines.Count <= 0)
			{
				return;
			}
			RectangleF textBounds = TextLayoutHelper.ComputeTextPositions(out var xPositions, out var yPositions, text, calcMode, ref horizontalAlign, 0f, angle, bounds, 0f, size, alignFlag, useTopLeftLabels, sinAngle, cosAngle, lines, Workbook.Linespacing, valign);
			// Pads the text box by 2.5 on the left and right and 5 on the top and bottom before
			// anchoring, giving the frame a margin.
			textBounds.Inflate(2.5f, 5f);
			float shiftX = 0f;
			// Example: bounds.Left 100 with a text box at left 98 and 40 wide. DA_RIGHT gives
			// shiftX = -38, so the box spans 60 to 100 and ends at the anchor. A factor of 0.5
			// centres the box like DA_CENTER.
			switch (horizontalAnchor)
			{
			case LabelHorizontalAnchor.DA_RIGHT:
				shiftX = bounds.Left - textBounds.Left - textBounds.Width;
				bounds.X -= textBounds.Width;
				break;
			case LabelHorizontalAnchor.DA_CENTER:
				shiftX = bounds.Left - textBounds.Left - textBounds.Width / 2f;
				bounds.X -= textBounds.Width / 2f;
				break;
			default:
				shiftX = (float)(bounds.Left - textBounds.Left - textBounds.Width * horizontalFactor);
				bounds.X -= (float)(textBounds.Width * horizontalFactor);
				break;
			}
			float shiftY = 0f;
			// Same scheme vertically: DA_BOTTOM puts the box's bottom on the anchor, DA_MIDDLE
			// centres it, and other anchors use verticalFactor.
			switch (verticalAnchor)
			{
			case LabelVerticalAnchor.DA_BOTTOM:
				shiftY = bounds.Top - textBounds.Top - textBounds.Height;
				bounds.Y -= textBounds.Height;
				break;
			case LabelVerticalAnchor.DA_MIDDLE:
				shiftY = bounds.Top - textBounds.Top - textBounds.Height / 2f;
				bounds.Y -= textBounds.Height / 2f;
				break;
			default:
				shiftY = (float)(bounds.Top - textBounds.Top - textBounds.Height * verticalFactor);
				bounds.Y -= (float)(textBounds.Height * verticalFactor);
				break;
			}
			// Moves the box and every line position by the same shift, so they stay together.
			TextLayoutHelper.OffsetLayout(ref textBounds, xPositions, yPositions, shiftX, shiftY);
			// Mirroring runs only when either axis has a custom frame; the rectangle and the line
			// positions are both flipped so the text stays inside its box.
			if (horizontalAxis != null && horizontalAxis.HasCustomFrame || verticalAxis != null && verticalAxis.HasCustomFrame)
			{
				mirror.MirrorRectangle(horizontalAxis, verticalAxis, ref bounds);
				mirror.MirrorTextLayout(horizontalAxis, verticalAxis, ref textBounds, ref xPositions, ref yPositions, lines, sinAngle, cosAngle);
			}
			// The frame is drawn before the text so that the text stays on top.
			DrawLabelFrame(textBounds, label);
			Color textColor = Color.Black;
			if (label.TextOptions != null && label.TextOptions.TextColor != null)
			{
				textColor = label.TextOptions.TextColor.FgColor;
			}
			// Drawing state is saved before DrawCellText and restored after it, so state changes
			// made while drawing the text do not carry over to later drawing.
			Graphics.SaveState();
			TextLayoutHelper.DrawCellText(Workbook, Graphics, FontProvider, FontScale, true, ref bounds, ref PlotBounds, ref bounds, ref textBounds, 0f, halign, valign, angle, textColor, new FontStyleMetrics(TFlxFontStyles.None), text, size, lines, font, lineOffsets, xPositions, yPositions);
			Graphics.RestoreState();
			// Only placements from the series loop can have leader lines; DrawLabel passes none.
			if (placement != null && placement.HasLeaderLine)
			{
				DrawLeaderLine(placement, textBounds);
			}
		}

		private void DrawLabelFrame(RectangleF bounds, TDataLabel label)
		{
			// Frame brush and pen default to an empty color and are disposed right after the
			// rectangle is drawn.
			using (Brush brush = ChartStyleHelper.CreateFrameBrush(Workbook, bounds, label.Frame, ColorFactory.Empty))
			{
				using (Pen pen = ChartStyleHelper.CreateFramePen(Workbook, label.Frame, ColorFactory.Empty))
				{
					Graphics.DrawAndFillRectangle(pen, brush, bounds.X, bounds.Y, bounds.Width, bounds.Height);
				}
			}
		}

		/// <summary>
		/// The squared distance is enough to pick the nearest point and avoids a square root.
		/// </summary>
		private static double DistanceSquared(TPointF a, TPointF b)
		{
			return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
		}

		/// <summary>
		/// Picks the midpoint of the box side nearest the anchor, checking left, right, top and
		/// bottom in turn; the strict less-than keeps the earlier side on a tie. The elbow sits 5
		/// units out from that side, and the line runs anchor, elbow, end.
		/// </summary>
		private void DrawLeaderLine(LabelPlacement placement, RectangleF bounds)
		{
			TPointF endPoint = new TPointF(bounds.Left, (bounds.Top + bounds.Bottom) / 2f);
			TPointF elbowPoint = new TPointF(endPoint.X - 5f, endPoint.Y);
			TPointF candidate = new TPointF(bounds.Right, (bounds.Top + bounds.Bottom) / 2f);
			if (DistanceSquared(candidate, placement.AnchorPoint) < DistanceSquared(endPoint, placement.AnchorPoint))
			{
				endPoint = candidate;
				elbowPoint = new TPointF(endPoint.X + 5f, endPoint.Y);
			}
			candidate = new TPointF((bounds.Right + bounds.Left) / 2f, bounds.Top);
			if (DistanceSquared(candidate, placement.AnchorPoint) < DistanceSquared(endPoint, placement.AnchorPoint))
			{
				endPoint = candidate;
				elbowPoint = new TPointF(endPoint.X, endPoint.Y - 5f);
			}
			candidate = new TPointF((bounds.Right + bounds.Left) / 2f, bounds.Bottom);
			if (DistanceSquared(candidate, placement.AnchorPoint) < DistanceSquared(endPoint, placement.AnchorPoint))
			{
				endPoint = candidate;
				elbowPoint = new TPointF(endPoint.X, endPoint.Y + 5f);
			}
			using (Pen pen = ChartStyleHelper.CreateLinePen(Workbook, placement.LeaderLine, null))
			{
				Graphics.DrawLines(pen, new TPointF[3] { placement.AnchorPoint, elbowPoint, endPoint });
			}
		}
	}
}
