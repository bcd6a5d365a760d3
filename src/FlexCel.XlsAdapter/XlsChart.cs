/*
 * Loads one chart part and keeps the series, chart groups and legend that reports and rendering
 * ask for. The constructor has ChartSpaceReader fill a DrawingObject, writes that object back to
 * XML in memory with ChartSpaceWriter (the same Write used to save), and then runs Read over that
 * XML. So every series, chart group and legend here comes from what the writer outputs, not from
 * the source part. Read keeps the XML state it has seen in locals, and the public getters only
 * hand out what Read stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using FlexCel.Core;
using XlsRecords;
using ZipPackageWriter = XlsRecords.ZipPackageWriter;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// A chart of an xlsx file: the c:chartSpace part as ChartSpaceReader keeps it (ChartSpaceWriter writes it back), with its chart groups, series and legend.
	/// </summary>
	internal class XlsChart : ExcelChart
	{
		internal readonly DrawingObject Chart;
		private List<TChartOptions> FOptions = new List<TChartOptions>();
		private List<ChartSeries> FSeries = new List<ChartSeries>();
		private TChartLegend FLegend;
		private TFlxChartFont FFont = new TFlxChartFont();

		/// <summary>Reads the chart part chartPart of the package rd reads, for the sheet sheetIndex (1 based).</summary>
		internal XlsChart(XlsFile xls, WorkbookReader rd, string chartPart, int sheetIndex)
		{
			Chart = new DrawingObject();
			// The reader takes a 0 based sheet index, hence sheetIndex - 1.
			new ChartSpaceReader(rd, xls, new ThemeParser(rd, xls, null, null), null, sheetIndex - 1).ReadChartSpace(chartPart, Chart);
			FFont.Font = new TFlxFont();
			FFont.Font.Name = "Calibri";
			FFont.Font.Size20 = 200;
			// The chart goes through a private memory stream as UTF-8 with no byte order mark, and
			// the position is reset to 0 before Read starts on the same bytes.
			MemoryStream ms = new MemoryStream();
			XmlWriterSettings ws = new XmlWriterSettings();
			ws.Encoding = new UTF8Encoding(false);
			using (ZipPackageWriter zw = new ZipPackageWriter(XmlWriter.Create(ms, ws))) Write(zw, xls, sheetIndex);
			ms.Position = 0;
			XmlReaderSettings settings = new XmlReaderSettings();
			// DTDs are refused when the XML is read back.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			using (XmlReader xr = XmlReader.Create(ms, settings)) Read(xr);
		}

		/// <summary>Writes the chartSpace to the part zw is at; the formulas of the series are written for the sheet sheetIndex (1 based).</summary>
		internal void Write(ZipPackageWriter zw, XlsFile xls, int sheetIndex)
		{
			// The build context also takes a 0 based sheet, so the series formulas are resolved
			// for the sheet sheetIndex - 1.
			ChartFormatting sheet = new ChartFormatting(xls, new ChartBuildContext(xls.InternalWorkbook(), null, sheetIndex - 1));
			new ChartSpaceWriter(zw, xls, new PrintSettingsWriter(zw), sheet).WriteChartSpace(Chart);
		}

		/// <summary>Reads the chart groups (barChart, lineChart, ...) and their series with the values cached in the part.</summary>
		private void Read(XmlReader xr)
		{
			// A single pass over the XML. The locals hold state across elements: the open series
			// s, the element whose values are being gathered (where and values), the settings of
			// the current chart group, and its group-level data label.
			ChartSeries s = null;
			string where = null, barDir = null, grouping = null;
			int gap = 150;
			List<object> values = null;
			int zOrder = 0;
			TDataLabel label = null;
			bool inLabels = false;
			while (xr.Read())
			{
				if (xr.NodeType == XmlNodeType.EndElement)
				{
					// A chart group is added to FOptions only when its end tag is read. Its z
					// order is the count of groups closed before it, so the first group gets 0,
					// the second 1, and so on.
					int groups = FOptions.Count;
					switch (xr.LocalName)
					{
						// A barDir of "bar" gives true here, while "col" or a missing barDir gives
						// false. The gap is 150 unless the group had a gapWidth element.
						case "barChart": FOptions.Add(new TBarChartOptions(0, false, zOrder++, 0, gap, barDir == "bar", Stacked(grouping), false, null, null, null, null)); break;
						case "lineChart": FOptions.Add(new TLineChartOptions(0, false, zOrder++, Stacked(grouping), false, null, null, null, null)); break;
						case "areaChart": FOptions.Add(new TAreaChartOptions(0, false, zOrder++, Stacked(grouping), false, null, null, null, null)); break;
						case "pieChart": FOptions.Add(new TPieChartOptions(0, true, zOrder++, 0, 0, false, false, null, null, null, null)); break;
						case "scatterChart": FOptions.Add(new TScatterChartOptions(0, false, zOrder++, null, null, 100, TBubbleSizeType.BubbleArea, false, false, false, null)); break;
						case "ser": s = null; break;
						case "dLbls": inLabels = false; break;
						case "tx": case "cat": case "val": case "xVal": case "yVal":
							// Nothing is stored when no series is open or no values list was
							// started, as happens when the element was empty.
							if (s == null || values == null) break;
							if (xr.LocalName == "tx") s.TitleValue = values.Count > 0 ? values[0] : null;
							else if (xr.LocalName == "cat" || xr.LocalName == "xVal") s.CategoriesValues = values.ToArray();
							else s.DataValues = values.ToArray();
							where = null; values = null;
							break;
					}
					// The data label read in the group's dLbls goes to the group that was just
					// added, and is then cleared so the next group does not inherit it.
					if (FOptions.Count > groups) { FOptions[groups].DefaultLabel = label; label = null; }
					continue;
				}
				if (xr.NodeType != XmlNodeType.Element) continue;
				switch (xr.LocalName)
				{
					case "barChart": case "lineChart": case "areaChart": case "pieChart": case "scatterChart": barDir = null; grouping = null; gap = 150; label = null; break;
					case "dLbls": // the data labels of the whole group (those of a series are not read)
						// An empty dLbls has no end tag, so inLabels would never be reset; it is
						// skipped.
						if (s != null || xr.IsEmptyElement) break;
						label = new TDataLabel();
						label.LinkedTo = TLinkOption.DataLabel;
						label.LabelOptions = new TDataLabelOptions();
						label.LabelOptions.DataType = TLabelDataValue.SeriesInfo;
						inLabels = true;
						break;
					case "showVal": case "showCatName": case "showSerName": case "showPercent": case "delete":
						if (!inLabels) break;
						// A missing val attribute gives null, which is neither "0" nor "false", so
						// the flag counts as on.
						bool on = xr.GetAttribute("val") != "0" && xr.GetAttribute("val") != "false";
						if (xr.LocalName == "showVal") label.LabelOptions.ShowValues = on;
						else if (xr.LocalName == "showCatName") label.LabelOptions.ShowCategories = on;
						else if (xr.LocalName == "showSerName") label.LabelOptions.ShowSeriesName = on;
						else if (xr.LocalName == "showPercent") label.LabelOptions.ShowPercents = on;
						else label.LabelOptions.Deleted = on;
						break;
					case "numFmt": if (inLabels) label.NumberFormat = xr.GetAttribute("formatCode"); break;
					case "barDir": if (s == null) barDir = xr.GetAttribute("val"); break;
					// Convert.ToInt32 turns a missing attribute (null) into 0, and throws on text
					// that is not an integer.
					case "gapWidth": gap = Convert.ToInt32(xr.GetAttribute("val"), CultureInfo.InvariantCulture); break;
					case "grouping": if (s == null) grouping = xr.GetAttribute("val"); break;
					case "ser":
						s = new ChartSeries();
						s.SeriesIndex = FSeries.Count;
						s.SeriesNumber = FSeries.Count;
						// FOptions.Count is the number of groups already closed. Because the
						// enclosing group is appended only at its end tag, this count is the index
						// that group will get.
						s.ChartOptionsIndex = FOptions.Count;
						FSeries.Add(s);
						break;
					case "tx": case "cat": case "val": case "xVal": case "yVal":
						// An empty element raises no EndElement, so starting a values list for it
						// would leave that list open.
						if (s != null && !xr.IsEmptyElement) { where = xr.LocalName; values = new List<object>(); }
						break;
					case "f":
						if (s == null || where == null) break;
						// The reference text gets a leading "=", so Sheet1!$A$1 is stored as
						// =Sheet1!$A$1.
						string f = "=" + xr.ReadString();
						if (where == "tx") s.TitleDefinition = f; else if (where == "cat" || where == "xVal") s.CategoriesDefinition = f; else s.DataDefinition = f;
						break;
					// Only the values inside the cache element are kept.
					case "numCache": case "strCache": if (values != null) values.Clear(); break;
					case "v":
						if (values == null) break;
						string v = xr.ReadString();
						double d;
						// Title and category values stay strings even when they look numeric.
						// Other values are parsed with the invariant culture, so "1.5" becomes 1.5
						// while "n/a" stays a string.
						if (where != "tx" && where != "cat" && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) values.Add(d); else values.Add(v);
						break;
					// Starts from a legend on the right. A legendPos with a value that is not
					// listed below keeps this legend.
					case "legend": FLegend = new TChartLegend(3450, 1600, 500, 800, TChartLegendPos.Right, null, null); break;
					case "legendPos": // the automatic places of Excel's legend, in 1/4000 of the chart
						if (FLegend == null) break;
						switch (xr.GetAttribute("val"))
						{
							case "b": FLegend = new TChartLegend(1400, 3650, 1200, 300, TChartLegendPos.Bottom, null, null); break;
							case "t": FLegend = new TChartLegend(1400, 50, 1200, 300, TChartLegendPos.Top, null, null); break;
							case "l": FLegend = new TChartLegend(50, 1600, 500, 800, TChartLegendPos.Left, null, null); break;
							case "tr": FLegend = new TChartLegend(3450, 50, 500, 800, TChartLegendPos.Corner, null, null); break;
						}
						break;
				}
			}
		}

		private static TStackedMode Stacked(string grouping)
		{
			// "stacked" maps to Stacked and "percentStacked" to Stacked100. Any other value,
			// including null when the group had no grouping element, maps to None.
			return grouping == "stacked" ? TStackedMode.Stacked : grouping == "percentStacked" ? TStackedMode.Stacked100 : TStackedMode.None;
		}

		/// <summary>
		/// Both default fonts return the same object, set in the constructor.
		/// </summary>
		public override TFlxChartFont DefaultFont { get { return FFont; } }

		public override TFlxChartFont DefaultLabelFont { get { return FFont; } }

		public override TChartLegend GetChartLegend()
		{
			return FLegend;
		}

		public override int SeriesCount { get { return FSeries.Count; } }

		public override ChartSeries GetSeries(int index)
		{
			// Series are 1 based here: index 1 is FSeries[0], and 0 or SeriesCount + 1 throws.
			if (index < 1 || index > FSeries.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, index, FSeries.Count);
			return FSeries[index - 1];
		}

		public override TChartOptions[] GetChartOptions()
		{
			return FOptions.ToArray();
		}

		/// <summary>
		/// The chart reports no objects, so every call to GetObjectProperties throws.
		/// </summary>
		public override int ObjectCount { get { return 0; } }

		public override TShapeProperties GetObjectProperties(int objectIndex, bool getShapeOptions)
		{
			FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, objectIndex, 0);
			return null;
		}
	}
}
