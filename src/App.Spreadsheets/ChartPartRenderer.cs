/*
 * Shared base for chart part renderers: it keeps the workbook, drawing context, chart, plot and
 * chart rectangles, chart options, font cache and font scale that subclasses read. The constructor
 * only stores them.
 */
using FlexCel.Core;
using System.Drawing;

namespace App.Spreadsheets
{
	internal class ChartPartRenderer
	{
		protected ExcelFile Workbook;

		protected GraphicsContext Graphics;

		protected ExcelChart Chart;

		protected RectangleF ChartBounds;

		protected RectangleF PlotBounds;

		protected TChartOptions[] ChartOptions;

		protected Support.FontCache FontProvider;

		/// <summary>
		/// Subclasses pass this to FontProvider.GetFont, either alone or multiplied by a font's own
		/// scale.
		/// </summary>
		protected float FontScale;

		internal ChartPartRenderer(ExcelFile workbook, GraphicsContext graphics, ExcelChart chart, RectangleF plotBounds, RectangleF chartBounds, Support.FontCache fontProvider, float fontScale, TChartOptions[] chartOptions)
		{
			Graphics = graphics;
			Chart = chart;
			ChartBounds = chartBounds;
			PlotBounds = plotBounds;
			Workbook = workbook;
			FontProvider = fontProvider;
			FontScale = fontScale;
			ChartOptions = chartOptions;
		}
	}
}
