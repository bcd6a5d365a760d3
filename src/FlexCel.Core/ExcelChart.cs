using System.Collections.Generic;
using System.Drawing;

namespace FlexCel.Core
{
	/// <summary>How the series of a chart group are stacked.</summary>
	public enum TStackedMode { None = 0, Stacked = 1, Stacked100 = 2 }

	/// <summary>What the size of a bubble represents.</summary>
	public enum TBubbleSizeType { BubbleArea = 1, BubbleWidth = 2 }

	/// <summary>How a label position is measured (the MDTOPLT/MDBOTRT modes of the BIFF position record).</summary>
	public enum TChartLabelPositionMode { MDFX = 0, MDABS = 1, MDPARENT = 2, MDKTH = 3, MDCHART = 5 }

	public enum TBackgroundMode { Transparent = 1, Opaque = 2 }

	public enum TTickType { None = 0, Inside = 1, Outside = 2, Cross = 3 }

	public enum TAxisLabelPosition { None = 0, Low = 1, High = 2, NextToAxis = 3 }

	[System.Flags]
	public enum TCategoryAxisOptions
	{
		AutoMin = 0x01, AutoMax = 0x02, AutoMajor = 0x04, AutoMinor = 0x08, DateAxis = 0x10,
		AutoBase = 0x20, AutoCrossDate = 0x40, AutoDate = 0x80
	}

	[System.Flags]
	public enum TValueAxisOptions
	{
		AutoMin = 0x01, AutoMax = 0x02, AutoMajor = 0x04, AutoMinor = 0x08, AutoCross = 0x10,
		LogScale = 0x20, Reverse = 0x40, MaxCross = 0x80
	}

	public enum TChartLegendPos { Bottom = 0, Corner = 1, Top = 2, Right = 3, Left = 4, NotDocked = 7 }

	/// <summary>Whether a label shows text of its own or the values of the series.</summary>
	public enum TLabelDataValue { Manual = 0, SeriesInfo = 1 }

	public enum TDataLabelPosition
	{
		Automatic = 0, Outside = 1, Inside = 2, Center = 3, Axis = 4, Above = 5, Below = 6, Left = 7, Right = 8, BestFit = 9, Manual = 10
	}

	/// <summary>What a chart text is linked to (the wLinkObj of the BIFF object link record).</summary>
	public enum TLinkOption { None = 0, ChartTitle = 1, YAxisTitle = 2, XAxisTitle = 3, DataLabel = 4, ZAxisTitle = 7 }

	public enum TChartLineStyle { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4, None = 5, DarkGray = 6, MediumGray = 7, LightGray = 8 }

	public enum TChartLineWeight { Hair = -1, Narrow = 0, Medium = 1, Wide = 2 }

	/// <summary>The fill pattern of a chart area; values past Automatic are the fls of the BIFF area format record.</summary>
	public enum TChartPatternStyle { Automatic = -1, None = 0, Solid = 1 }

	/// <summary>Chart groups whose series can be stacked.</summary>
	public interface IStackedOptions
	{
		TStackedMode StackedMode { get; set; }
	}

	public class ChartLineOptions : System.ICloneable
	{
		private Color fLineColor;
		private TChartLineStyle fStyle;
		private TChartLineWeight fLineWeight;

		public ChartLineOptions(Color aLineColor, TChartLineStyle aStyle, TChartLineWeight aLineWeight)
		{
			fLineColor = aLineColor;
			fStyle = aStyle;
			fLineWeight = aLineWeight;
		}

		public Color LineColor { get { return fLineColor; } set { fLineColor = value; } }
		public TChartLineStyle Style { get { return fStyle; } set { fStyle = value; } }
		public TChartLineWeight LineWeight { get { return fLineWeight; } set { fLineWeight = value; } }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	public class ChartFillOptions : System.ICloneable
	{
		private Color fFgColor;
		private Color fBgColor;
		private TChartPatternStyle fPattern;

		public ChartFillOptions(Color aFgColor, Color aBgColor, TChartPatternStyle aPattern)
		{
			fFgColor = aFgColor;
			fBgColor = aBgColor;
			fPattern = aPattern;
		}

		public Color FgColor { get { return fFgColor; } set { fFgColor = value; } }
		public Color BgColor { get { return fBgColor; } set { fBgColor = value; } }
		public TChartPatternStyle Pattern { get { return fPattern; } set { fPattern = value; } }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	/// <summary>A font used in a chart, with the scale it is drawn at.</summary>
	public class TFlxChartFont : System.ICloneable
	{
		public TFlxFont Font;
		public double Scale = 1;

		public object Clone()
		{
			TFlxChartFont Result = (TFlxChartFont)MemberwiseClone();
			if (Font != null) Result.Font = (TFlxFont)Font.Clone();
			return Result;
		}
	}

	/// <summary>Format of the whole series (PointNumber -1) or of one of its points.</summary>
	public class ChartSeriesOptions : System.ICloneable
	{
		public int PointNumber;
		public ChartFillOptions FillOptions;
		public ChartLineOptions LineOptions;
		public TShapeOptionList ExtraOptions;

		public ChartSeriesPieOptions PieOptions;
		public ChartSeriesMarkerOptions MarkerOptions;
		public ChartSeriesMiscOptions MiscOptions;

		public ChartSeriesOptions(int aPointNumber)
		{
			PointNumber = aPointNumber;
		}

		public ChartSeriesOptions(int aPointNumber, ChartSeriesFillOptions aFillOptions, ChartSeriesLineOptions aLineOptions, ChartSeriesPieOptions aPieOptions, ChartSeriesMarkerOptions aMarkerOptions, ChartSeriesMiscOptions aMiscOptions)
			: this(aPointNumber)
		{
			FillOptions = aFillOptions;
			LineOptions = aLineOptions;
			PieOptions = aPieOptions;
			MarkerOptions = aMarkerOptions;
			MiscOptions = aMiscOptions;
		}

		public object Clone()
		{
			ChartSeriesOptions Result = (ChartSeriesOptions)MemberwiseClone();
			if (FillOptions != null) Result.FillOptions = (ChartFillOptions)FillOptions.Clone();
			if (LineOptions != null) Result.LineOptions = (ChartLineOptions)LineOptions.Clone();
			if (ExtraOptions != null) Result.ExtraOptions = (TShapeOptionList)ExtraOptions.Clone();
			if (PieOptions != null) Result.PieOptions = (ChartSeriesPieOptions)PieOptions.Clone();
			if (MarkerOptions != null) Result.MarkerOptions = (ChartSeriesMarkerOptions)MarkerOptions.Clone();
			if (MiscOptions != null) Result.MiscOptions = (ChartSeriesMiscOptions)MiscOptions.Clone();
			return Result;
		}
	}

	/// <summary>The line of a series; AutomaticColor draws it with the color of the series.</summary>
	public class ChartSeriesLineOptions : ChartLineOptions
	{
		public bool AutomaticColor;

		public ChartSeriesLineOptions(Color aLineColor, TChartLineStyle aStyle, TChartLineWeight aLineWeight, bool aAutomaticColor)
			: base(aLineColor, aStyle, aLineWeight)
		{
			AutomaticColor = aAutomaticColor;
		}
	}

	/// <summary>The fill of a series; InvertIfNegative swaps the colors of negative values.</summary>
	public class ChartSeriesFillOptions : ChartFillOptions
	{
		public bool AutomaticColors;
		public bool InvertIfNegative;

		public ChartSeriesFillOptions(Color aFgColor, Color aBgColor, TChartPatternStyle aPattern, bool aAutomaticColors, bool aInvertIfNegative)
			: base(aFgColor, aBgColor, aPattern)
		{
			AutomaticColors = aAutomaticColors;
			InvertIfNegative = aInvertIfNegative;
		}
	}

	/// <summary>How far a pie slice is moved out of the pie, in percent of the radius.</summary>
	public class ChartSeriesPieOptions : System.ICloneable
	{
		public int SliceDistance;

		public ChartSeriesPieOptions(int aSliceDistance)
		{
			SliceDistance = aSliceDistance;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	/// <summary>The marker shapes of the BIFF marker format record.</summary>
	public enum TChartMarkerType { None = 0, Square = 1, Diamond = 2, Triangle = 3, X = 4, Star = 5, DowJones = 6, StandardDeviation = 7, Circle = 8, PlusSign = 9 }

	public class ChartSeriesMarkerOptions : System.ICloneable
	{
		public Color FgColor;
		public Color BgColor;
		public TChartMarkerType MarkerType;
		public bool AutomaticColors;
		public bool NoBackground;
		public bool NoForeground;
		public int MarkerSize;

		public ChartSeriesMarkerOptions(Color aFgColor, Color aBgColor, TChartMarkerType aMarkerType, bool aAutomaticColors, bool aNoBackground, bool aNoForeground, int aMarkerSize)
		{
			FgColor = aFgColor;
			BgColor = aBgColor;
			MarkerType = aMarkerType;
			AutomaticColors = aAutomaticColors;
			NoBackground = aNoBackground;
			NoForeground = aNoForeground;
			MarkerSize = aMarkerSize;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	public class ChartSeriesMiscOptions : System.ICloneable
	{
		public bool SmoothedLine;
		public bool Bubbles3D;
		public bool HasShadow;

		public ChartSeriesMiscOptions(bool aSmoothedLine, bool aBubbles3D, bool aHasShadow)
		{
			SmoothedLine = aSmoothedLine;
			Bubbles3D = aBubbles3D;
			HasShadow = aHasShadow;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	/// <summary>A label of a chart: a title, an axis caption or the label of a data point.</summary>
	public class TDataLabel : System.ICloneable
	{
		public TChartTextOptions TextOptions;
		public TDataLabelOptions LabelOptions;
		public TChartFrameOptions Frame;
		public TLinkOption LinkedTo;
		public int SeriesIndex = -1;
		public int DataPointIndex = -1;
		public string NumberFormat;
		public string LabelDefinition;
		public object[] LabelValues;

		public object Clone()
		{
			TDataLabel Result = (TDataLabel)MemberwiseClone();
			if (TextOptions != null) Result.TextOptions = (TChartTextOptions)TextOptions.Clone();
			if (LabelOptions != null) Result.LabelOptions = (TDataLabelOptions)LabelOptions.Clone();
			if (Frame != null) Result.Frame = (TChartFrameOptions)Frame.Clone();
			if (LabelValues != null) Result.LabelValues = (object[])LabelValues.Clone();
			return Result;
		}
	}

	/// <summary>Options of the points of a series, by point number; -1 is the whole series. A point with none set gives null.</summary>
	public class ChartSeriesOptionsList
	{
		private Dictionary<int, ChartSeriesOptions> FList = new Dictionary<int, ChartSeriesOptions>();

		public ChartSeriesOptions this[int pointNumber]
		{
			get { ChartSeriesOptions Result; return FList.TryGetValue(pointNumber, out Result) ? Result : null; }
			set { FList[pointNumber] = value; }
		}

		public void Add(ChartSeriesOptions options)
		{
			FList[options.PointNumber] = options;
		}
	}

	/// <summary>Legend entries of a series, by point number. A point with none set gives null.</summary>
	public class TLegendEntryOptionsList
	{
		private Dictionary<int, TLegendEntryOptions> FList = new Dictionary<int, TLegendEntryOptions>();

		public TLegendEntryOptions this[int pointNumber]
		{
			get { TLegendEntryOptions Result; return FList.TryGetValue(pointNumber, out Result) ? Result : null; }
			set { FList[pointNumber] = value; }
		}

		public void Add(int pointNumber, TLegendEntryOptions options)
		{
			FList[pointNumber] = options;
		}
	}

	/// <summary>A series of a chart: its title, values and categories as the chart last read them, and its formats.</summary>
	public class ChartSeries
	{
		public int SeriesIndex;
		public int SeriesNumber;
		public int ChartOptionsIndex;
		public string TitleDefinition;
		public object TitleValue;
		public string DataDefinition;
		public object[] DataValues;
		public string[] DataFormats;
		public string CategoriesDefinition;
		public object[] CategoriesValues;
		public string[] CategoriesFormats;
		public ChartSeriesOptionsList Options = new ChartSeriesOptionsList();
		public TLegendEntryOptionsList LegendOptions = new TLegendEntryOptionsList();
	}

	/// <summary>A chart in a sheet or a chart sheet.</summary>
	public abstract class ExcelChart
	{
		/// <summary>Font of the texts of the chart that have none of their own.</summary>
		public abstract TFlxChartFont DefaultFont { get; }

		/// <summary>Font of the data labels that have none of their own.</summary>
		public abstract TFlxChartFont DefaultLabelFont { get; }

		public abstract TChartLegend GetChartLegend();

		public abstract int SeriesCount { get; }

		/// <summary>A series with the values the chart last read, 1-based.</summary>
		public abstract ChartSeries GetSeries(int index);

		/// <summary>The chart groups (bar, line, pie ...) of the chart, in their z-order.</summary>
		public abstract TChartOptions[] GetChartOptions();

		/// <summary>Shapes drawn over the chart.</summary>
		public abstract int ObjectCount { get; }

		public abstract TShapeProperties GetObjectProperties(int objectIndex, bool getShapeOptions);
	}
}
