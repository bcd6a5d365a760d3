/*
 * Lays out and draws a chart legend inside a rectangle given in 1/4000 of the plot area.
 * CalculateBounds must run before Draw, because it sets the legend rectangle, builds the entry
 * list and picks the column count, and Draw reads all three. Entries fill a row-major grid. Each
 * entry gets a marker, which is a line with a point marker for line and scatter charts or a box
 * otherwise, followed by wrapped text clipped to its cell. A pie legend lists the first series'
 * points; any other legend lists the series.
 */
using FlexCel.Core;
using System;
using System.Drawing;

namespace App.Spreadsheets
{
	internal class LegendRenderer : ChartPartRenderer
	{
		/// <summary>
		/// Null when the chart has no legend; CalculateBounds and Draw then do nothing.
		/// </summary>
		private TChartLegend legend;

		private ChartSeries[] series;

		/// <summary>
		/// Built by CalculateBounds and null until then.
		/// </summary>
		private LegendItemList items;

		private RectangleF legendBounds;

		/// <summary>
		/// Set when a line or scatter series passes the checks and has a pen; it widens the markers
		/// and the space before the text for every entry.
		/// </summary>
		private bool hasLineEntries;

		/// <summary>
		/// Set by CalculateColumns: at least 1 whenever items exist, and 0 when there are none.
		/// </summary>
		private int columnCount;

		/// <summary>
		/// Size of "a" in the legend font, used as the unit for marker size and spacing.
		/// </summary>
		private SizeF charSize;

		/// <summary>
		/// When true, item indexes are point indexes into series 0 rather than series indexes.
		/// </summary>
		private bool isPieLegend;

		internal LegendRenderer(ExcelFile workbook, GraphicsContext graphics, ExcelChart chart, RectangleF plotBounds, RectangleF chartBounds, ChartSeries[] chartSeries, Support.FontCache fontProvider, float fontScale, TChartOptions[] chartOptions)
			: base(workbook, graphics, chart, plotBounds, chartBounds, fontProvider, fontScale, chartOptions)
		{
			legend = Chart.GetChartLegend();
			series = chartSeries;
		}

		/// <summary>
		/// Returns ChartBounds unchanged in every case; only the legend's own fields change.
		/// Example: legend.X = 3000 on a plot at left 0 and 800 wide puts the legend at 600.
		/// </summary>
		internal RectangleF CalculateBounds()
		{
			if (legend == null)
			{
				return ChartBounds;
			}
			legendBounds = new RectangleF(PlotBounds.Left + PlotBounds.Width * legend.X / 4000f, PlotBounds.Top + PlotBounds.Height * legend.Y / 4000f, PlotBounds.Width * legend.Width / 4000f, PlotBounds.Height * legend.Height / 4000f);
			items = BuildItems(ChartOptions);
			CalculateColumns();
			return ChartBounds;
		}

		/// <summary>
		/// A pointIndex of -1 asks for the whole-series entry. A series out of range or without
		/// data values counts as deleted, and missing entry options mean not deleted.
		/// </summary>
		private bool IsEntryDeleted(int seriesIndex, int pointIndex)
		{
			if (seriesIndex < 0 || seriesIndex >= series.Length)
			{
				return true;
			}
			if (series[seriesIndex].DataValues == null)
			{
				return true;
			}
			TLegendEntryOptions entryOptions = series[seriesIndex].LegendOptions[pointIndex];
			if (entryOptions == null)
			{
				return false;
			}
			return entryOptions.EntryDeleted;
		}

		/// <summary>
		/// Line and scatter charts get line markers; all other chart types get boxes.
		/// </summary>
		private static bool IsLineChart(TChartType chartType)
		{
			if (chartType != TChartType.Line)
			{
				return chartType == TChartType.Scatter;
			}
			return true;
		}

		/// <summary>
		/// Builds a pen only to see whether the series draws a line at all, then disposes it.
		/// </summary>
		private bool HasLinePen(TChartOptions options, int seriesIndex)
		{
			using (Pen pen = CreatePen(seriesIndex, options, forMarker: false))
			{
				return pen != null;
			}
		}

		private LegendItemList BuildItems(TChartOptions[] options)
		{
			// Starts true and turns false once any series is not a pie or uses chart options other
			// than index 0. With no series it stays true, and the pie branch returns an empty
			// list.
			isPieLegend = true;
			hasLineEntries = false;
			for (int i = 0; i < series.Length; i++)
			{
				int chartOptionsIndex = series[i].ChartOptionsIndex;
				if (options[chartOptionsIndex].ChartType != TChartType.Pie)
				{
					isPieLegend = false;
				}
				if (chartOptionsIndex > 0)
				{
					isPieLegend = false;
				}
				if (IsLineChart(options[chartOptionsIndex].ChartType) && !IsEntryDeleted(chartOptionsIndex, -1) && HasLinePen(options[chartOptionsIndex], i))
				{
					hasLineEntries = true;
				}
			}
			if (isPieLegend)
			{
				LegendItemList pointItems = new LegendItemList();
				if (series.Length > 0)
				{
					// Pie entries come from series 0's points. The text is the 1-based point
					// number when there are no categories, and the category text otherwise; points
					// past the end of the categories are left out.
					for (int j = 0; j < series[0].DataValues.Length; j++)
					{
						if (!IsEntryDeleted(0, j))
						{
							if (series[0].CategoriesValues == null)
							{
								pointItems.Add(new LegendItem((j + 1).ToString(), j));
							}
							else if (j < series[0].CategoriesValues.Length)
							{
								pointItems.Add(new LegendItem(Support.ValueConverter.ToString(series[0].CategoriesValues[j]), j));
							}
						}
					}
				}
				return pointItems;
			}
			// Other legends get one entry per undeleted series, with the series position kept as
			// the index.
			LegendItemList seriesItems = new LegendItemList();
			for (int k = 0; k < series.Length; k++)
			{
				int seriesIndex = k;
				if (!IsEntryDeleted(seriesIndex, -1))
				{
					seriesItems.Add(new LegendItem(GetSeriesTitle(series[seriesIndex].TitleValue, series[seriesIndex].SeriesNumber), k));
				}
			}
			return seriesItems;
		}

		/// <summary>
		/// A null title becomes the TxtSeries message followed by the 1-based number, so
		/// seriesNumber 2 ends in 3; any other value is converted to a string.
		/// </summary>
		internal static string GetSeriesTitle(object title, int seriesNumber)
		{
			if (title == null)
			{
				return FlxMessages.GetString(FlxMessage.TxtSeries) + (seriesNumber + 1);
			}
			return Support.ValueConverter.ToString(title);
		}

		/// <summary>
		/// Starts with one column per item and lowers the count to the fewest that fit for any
		/// item, computed as width / (text + marker space) and never below 1. Example: 300 wide,
		/// text 80 and marker space 20 give 3 columns. The loop stops once the count reaches one.
		/// </summary>
		private void CalculateColumns()
		{
			columnCount = items.Count;
			Font font = GetFont();
			charSize = Graphics.MeasureString("a", font);
			float markerSpace;
			// Marker space is 4.5 character widths when line entries exist, to fit a line plus a
			// point marker, and 2.5 otherwise.
			if (hasLineEntries)
			{
				markerSpace = charSize.Width * 4.5f;
			}
			else
			{
				markerSpace = charSize.Width * 2.5f;
			}
			for (int i = 0; i < items.Count; i++)
			{
				SizeF textSize = Graphics.MeasureString(items[i].Text, font);
				if (textSize.Width + markerSpace > 0f)
				{
					int columns = (int)(legendBounds.Width / (textSize.Width + markerSpace));
					if (columns < 1)
					{
						columns = 1;
					}
					if (columns < columnCount)
					{
						columnCount = columns;
					}
				}
				if (columnCount <= 1)
				{
					break;
				}
			}
		}

		/// <summary>
		/// The frame is drawn whenever a legend exists, the entries only when items exist. This
		/// reads items, so CalculateBounds must run first.
		/// </summary>
		internal void Draw()
		{
			if (legend != null)
			{
				DrawFrame();
				if (items.Count > 0)
				{
					DrawEntries(FontProvider, FontScale);
				}
			}
		}

		internal void DrawFrame()
		{
			// Falls back to a black outline and a white fill when the frame sets neither.
			using (Pen pen = ChartStyleHelper.CreateFramePen(Workbook, legend.Frame, Color.Black))
			{
				using (Brush brush = ChartStyleHelper.CreateFrameBrush(Workbook, legendBounds, legend.Frame, Color.White))
				{
					Graphics.DrawAndFillRectangle(pen, brush, legendBounds.X, legendBounds.Y, legendBounds.Width, legendBounds.Height);
				}
			}
		}

		internal void DrawEntries(Support.FontCache fontCache, float scale)
		{
			if (items == null)
			{
				return;
			}
			if (columnCount < 1 || items.Count <= 0)
			{
				return;
			}
			Font font = GetFont();
			Color color = Color.Black;
			if (legend.TextOptions != null && legend.TextOptions.TextColor != null)
			{
				color = legend.TextOptions.TextColor.FgColor;
			}
			// Cells split the legend evenly, with rowCount rounded up: 5 items in 2 columns give
			// (5-1)/2+1 = 3 rows.
			float columnWidth = legendBounds.Width / columnCount;
			int rowCount = (items.Count - 1) / columnCount + 1;
			float rowHeight = legendBounds.Height / rowCount;
			int row = 0;
			int column = 0;
			float markerSpace = hasLineEntries ? (charSize.Width * 4.5f) : (charSize.Width * 2.5f);
			// When a column has no room beyond the marker space, nothing is drawn.
			if (!(columnWidth <= markerSpace))
			{
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i].Text != null)
					{
						TextLineList lines = new TextLineList();
						LineOffsets lineOffsets = new LineOffsets();
						// Text wraps to the column width minus the marker space.
						RichTextLayout.WrapTextLines(Graphics, fontCache, scale, new TRichString(items[i].Text), font, columnWidth - markerSpace, lines, out var textSize, false, lineOffsets, null);
						if (lines.Count > 0)
						{
							// Centres the wrapped text block vertically in its row, but never
							// above the top of the row.
							float topMargin = (rowHeight - textSize.Height) / 2f;
							if (topMargin < 0f)
							{
								topMargin = 0f;
							}
							// The marker starts half a character in from the column edge and is
							// centred on the first text line's height.
							DrawMarker(legendBounds.X + charSize.Width / 2f + columnWidth * column, legendBounds.Y + topMargin + rowHeight * row + (lines[0].TextHeight - charSize.Width) / 2f, charSize.Width, items[i].SeriesIndex);
							TLegendEntryOptions entryOptions = null;
							// Pie entries take the options of their point in series 0; other
							// entries take the series-wide options at index -1.
							if (isPieLegend)
							{
								entryOptions = series[0].LegendOptions[items[i].SeriesIndex];
							}
							else
							{
								entryOptions = series[items[i].SeriesIndex].LegendOptions[-1];
							}
							using (Brush textBrush = CreateTextBrush(color, entryOptions))
							{
								Font entryFont = GetFont(font, entryOptions);
								float lineBottom = 0f;
								for (int j = 0; j < lines.Count; j++)
								{
									// lineBottom is the running height including the current line.
									// Once it passes the row height, that line is clipped to its
									// cell and the remaining lines are dropped.
									lineBottom += lines[j].TextHeight;
									bool clipped = lineBottom > rowHeight;
									if (clipped)
									{
										Graphics.SaveState();
										Graphics.SetClip(RectangleF.FromLTRB(legendBounds.X + column * columnWidth, legendBounds.Y + row * rowHeight, legendBounds.X + (column + 1) * columnWidth, legendBounds.Y + (row + 1) * rowHeight));
									}
									Graphics.DrawString(Support.ValueConverter.ToString(lines[j].TextStr), entryFont, textBrush, legendBounds.X + markerSpace + columnWidth * column, legendBounds.Y + topMargin + lineBottom + rowHeight * row);
									if (clipped)
									{
										Graphics.RestoreState();
										break;
									}
								}
							}
						}
					}
					// Column and row advance even for items with null text, so later entries keep
					// their grid slots.
					column++;
					if (column >= columnCount)
					{
						column = 0;
						row++;
					}
				}
				return;
			}
		}

		/// <summary>
		/// Uses the legend's text font if it has one, else the chart's default font, scaled by
		/// FontScale in both cases.
		/// </summary>
		private Font GetFont()
		{
			Font result;
			if (legend.TextOptions != null && legend.TextOptions.Font != null)
			{
				result = FontProvider.GetFont(legend.TextOptions.Font.Font, FontScale);
			}
			else
			{
				result = FontProvider.GetFont(Chart.DefaultFont.Font, FontScale);
			}
			return result;
		}

		private void DrawMarker(float x, float y, float size, int index)
		{
			// In a pie legend, index is a point index, so the chart options come from series 0.
			int chartOptionsIndex = ((!isPieLegend) ? series[index].ChartOptionsIndex : series[0].ChartOptionsIndex);
			if (IsLineChart(ChartOptions[chartOptionsIndex].ChartType))
			{
				DrawLineMarker(x, y, size, index, ChartOptions[chartOptionsIndex]);
			}
			else
			{
				DrawBoxMarker(x, y, size, index, ChartOptions[chartOptionsIndex]);
			}
		}

		/// <summary>
		/// Pie legends style each point: they use the options of that point index in series 0 and
		/// pass the point index as the series number. Other legends pass the series' own
		/// SeriesNumber and no point options.
		/// </summary>
		private Pen CreatePen(int index, TChartOptions options, bool forMarker)
		{
			int seriesIndex = index;
			ChartSeriesOptions pointOptions = null;
			int seriesNumber = index;
			if (isPieLegend)
			{
				seriesIndex = 0;
				pointOptions = series[0].Options[index];
			}
			else
			{
				seriesNumber = series[seriesIndex].SeriesNumber;
			}
			return ChartStyleHelper.CreateSeriesPen(Workbook, options, options.SeriesOptions, series[seriesIndex].Options[-1], pointOptions, seriesNumber, forMarker);
		}

		/// <summary>
		/// Selects options the same way as CreatePen, but builds the fill brush over the given
		/// bounds.
		/// </summary>
		private Brush CreateSeriesBrush(int index, TChartOptions options, RectangleF bounds)
		{
			int seriesIndex = index;
			ChartSeriesOptions pointOptions = null;
			int seriesNumber = index;
			if (isPieLegend)
			{
				seriesIndex = 0;
				pointOptions = series[0].Options[index];
			}
			else
			{
				seriesNumber = series[seriesIndex].SeriesNumber;
			}
			return ChartStyleHelper.CreateSeriesBrush(Workbook, bounds, options, options.SeriesOptions, series[seriesIndex].Options[-1], pointOptions, seriesNumber);
		}

		/// <summary>
		/// With no text color set, returns a solid brush in the default color. A color whose
		/// Pattern is 0 gives null, and any other color gives a solid brush in its foreground
		/// color.
		/// </summary>
		private static Brush CreateTextBrush(Color defaultColor, TLegendEntryOptions entryOptions)
		{
			if (entryOptions == null || entryOptions.TextFormat == null || entryOptions.TextFormat.TextColor == null)
			{
				return new SolidBrush(defaultColor);
			}
			if (entryOptions.TextFormat.TextColor.Pattern == 0)
			{
				return null;
			}
			return new SolidBrush(entryOptions.TextFormat.TextColor.FgColor);
		}

		/// <summary>
		/// An entry's own font is scaled by FontScale only; without one, the legend font is
		/// returned unchanged.
		/// </summary>
		private Font GetFont(Font defaultFont, TLegendEntryOptions entryOptions)
		{
			if (entryOptions == null || entryOptions.TextFormat == null || entryOptions.TextFormat.Font == null)
			{
				return defaultFont;
			}
			TFlxChartFont font = entryOptions.TextFormat.Font;
			return FontProvider.GetFont(font.Font, FontScale);
		}

		/// <summary>
		/// Draws a line from 0.5 to 3.5 sizes across at the marker's mid-height, and pie legends
		/// stop there. Otherwise a point marker is centred at 2 sizes when line entries exist,
		/// which is the line's middle, or at 1 size when they do not. The finally block disposes
		/// its pen, brush and image even if drawing throws.
		/// </summary>
		private void DrawLineMarker(float x, float y, float size, int index, TChartOptions options)
		{
			using (Pen pen = CreatePen(index, options, forMarker: false))
			{
				Graphics.DrawLine(pen, x + size * 0.5f, y + size / 2f, x + size * 3.5f, y + size / 2f);
				if (isPieLegend)
				{
					return;
				}
				Pen markerPen = null;
				Brush markerBrush = null;
				LegendMarker marker = null;
				float offset = ((!hasLineEntries) ? 1f : 2f);
				try
				{
					ChartStyleHelper.GetAutoMarker(Workbook, series[index], options.SeriesOptions, out markerPen, out markerBrush, out var _, out var markerType, out marker, FontScale);
					if (marker != null)
					{
						// The marker image size is forced to the legend character size.
						marker.MarkerHeight = size;
						marker.MarkerWidth = size;
					}
					ChartStyleHelper.DrawMarker(new MirrorGraphics(Graphics, RectangleF.Empty, PlotBounds), new TPointF(x + size * offset, y + size / 2f), size * 20f, marker, markerType, markerPen, markerBrush, null, null);
				}
				finally
				{
					if (markerPen != null)
					{
						markerPen.Dispose();
					}
					if (markerBrush != null)
					{
						markerBrush.Dispose();
					}
					if (marker != null)
					{
						marker.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// The box starts half a size in. With line entries it is 3 sizes wide to match the line
		/// length; otherwise it is square.
		/// </summary>
		private void DrawBoxMarker(float x, float y, float size, int index, TChartOptions options)
		{
			using (Pen pen = CreatePen(index, options, forMarker: true))
			{
				float width = (hasLineEntries ? (size * 3f) : size);
				RectangleF markerRect = new RectangleF(x + size * 0.5f, y, width, size);
				using (Brush brush = CreateSeriesBrush(index, options, markerRect))
				{
					Graphics.DrawAndFillRectangle(pen, brush, markerRect.X, markerRect.Y, markerRect.Width, markerRect.Height);
				}
			}
		}
	}
}
