#nullable disable
namespace FlexCel.Core
{
	/// <summary>
	/// Options inside a chartgroup.
	/// </summary>
	public abstract class TChartOptions : System.IComparable, System.IComparable<TChartOptions>
	{
		private TChartType fChartType;
		private bool fChangeColorsOnEachSeries;
		private int fZOrder;
		private int fAxisNumber;
		private ChartSeriesOptions fSeriesOptions;
		private TChartPlotArea fPlotArea;
		private TDataLabel fDefaultLabel;

		protected TChartOptions(TChartType aChartType, bool aChangeColorsOnEachSeries, int aZOrder, int aAxisNumber, ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, TDataLabel aDefaultLabel)
		{
			// ChartType has no setter, so the chart type is fixed by the subclass constructor that
			// calls this one.
			fChartType = aChartType;
			fChangeColorsOnEachSeries = aChangeColorsOnEachSeries;
			fZOrder = aZOrder;
			fAxisNumber = aAxisNumber;
			// Series options, plot area and default label are cloned so this group does not share
			// them with the caller. A null argument leaves the member null. Later assignments
			// through the properties store the given object without cloning.
			if (aSeriesOptions != null) fSeriesOptions = (ChartSeriesOptions) aSeriesOptions.Clone();
			if (aPlotArea != null) fPlotArea = (TChartPlotArea)aPlotArea.Clone();
			if (aDefaultLabel != null) DefaultLabel = (TDataLabel)aDefaultLabel.Clone();
		}

		/// <summary>
		/// Indicates the kind of chart this group represents.
		/// </summary>
		public TChartType ChartType
		{
			get {return fChartType;}
		}

		/// <summary>
		/// If true, each series in the group is drawn with a different color.
		/// </summary>
		public bool ChangeColorsOnEachSeries
		{
			get {return fChangeColorsOnEachSeries;}
			set {fChangeColorsOnEachSeries = value;}
		}

		/// <summary>
		/// Indicates how to superimpose multiple charts in the x and y-axes.
		/// </summary>
		public int ZOrder
		{
			get {return fZOrder;}
			// Setting ZOrder also changes how this group sorts, what it is Equal to and its hash
			// code.
			set {fZOrder = value; }
		}

		/// <summary>
		/// Indicates the axis to be used for this ChartGroup.  Zero indicates the primary axis, 1 the secondary,
		/// and so on.
		/// </summary>
		public int AxisNumber
		{
			get {return fAxisNumber;}
			set {fAxisNumber = value; }
		}

		/// <summary>
		/// Properties that apply to every data series in the chart group.
		/// </summary>
		public ChartSeriesOptions SeriesOptions
		{
			get{return fSeriesOptions;}
			set {fSeriesOptions = value;}
		}

		/// <summary>
		/// Options that apply to the plot area.
		/// </summary>
		public TChartPlotArea PlotArea
		{
			get{return fPlotArea;}
			set {fPlotArea = value;}
		}

		/// <summary>
		/// Default label to use in this chart group.
		/// </summary>
		public TDataLabel DefaultLabel
		{
			get {return fDefaultLabel;}
			set {fDefaultLabel = value;}
		}

		/// <summary>
		/// Ordering and equality use ZOrder only. Two groups with the same ZOrder compare as 0 and
		/// are Equal even when their chart type, axis or options differ. A null argument gives -1,
		/// which places this instance before null.
		/// </summary>
		public int CompareTo(TChartOptions obj)
		{
			if (obj == null) return -1;
			return this.ZOrder.CompareTo(obj.ZOrder);
		}

		public int CompareTo(object obj)
		{
			// Any object that is not a TChartOptions, including null, becomes null here and so
			// compares as -1.
			return CompareTo(obj as TChartOptions);
		}

		public override bool Equals(object obj)
		{
			// Equal means the same ZOrder. For example, a bar group and a pie group both at ZOrder
			// 2 are Equal. Null or an object of another type gives false.
			return CompareTo(obj as TChartOptions) == 0;
		}

		public static bool operator== (TChartOptions o1, TChartOptions o2)
		{
			// The casts to object make these null tests reference checks. Comparing the operands
			// as TChartOptions would call this operator again and never return.
			if ((object)o1 == null)
			{
				return (object)o2 == null;
			}
			else
			{
				return o1.Equals(o2);
			}
		}

		public static bool operator!= (TChartOptions s1, TChartOptions s2)
		{
			if ((object)s1 == null)
			{
				return !((object)s2 == null);
			}
			else
			{
				return !s1.Equals(s2);
			}
		}

		public static bool operator> (TChartOptions o1, TChartOptions o2)
		{
			if ((object)o1 == null)
			{
				if ((object)o2 == null) return false; else return true;
			}
			else
			{
				if ((object)o2 == null) return true;
			}

			// Both operands are non-null here, so the result follows ZOrder: 1 > 0 is true, and
			// equal ZOrders give false both ways.
			return o1.CompareTo(o2) > 0;
		}

		public static bool operator< (TChartOptions o1, TChartOptions o2)
		{
			if ((object)o1 == null)
			{
				if ((object)o2 == null) return false; else return true;
			}
			else
			{
				if ((object)o2 == null) return false;
			}

			// Both operands are non-null here, so the result follows ZOrder: 0 < 1 is true, and
			// equal ZOrders give false both ways.
			return o1.CompareTo(o2) < 0;
		}

		public override int GetHashCode()
		{
			// The hash uses ZOrder alone so that objects Equal by ZOrder hash alike. Changing
			// ZOrder while the object is a key in a hash-based collection changes its hash, and
			// the entry can no longer be found by it.
			return ZOrder.GetHashCode();
		}
	}

	/// <summary>
	/// An unknown chart.
	/// </summary>
	public class TUnknownChartOptions: TChartOptions
	{
		/// <summary>
		/// Unknown groups carry ZOrder -1 on axis 0 with no series options, plot area or default
		/// label, so those properties return null. With ZOrder-only ordering, -1 sorts before any
		/// group at ZOrder 0 or above.
		/// </summary>
		public TUnknownChartOptions() : base(TChartType.Unknown, false, -1, 0, null, null, null)
		{
		}
	}

	/// <summary>
	/// Options for a Bar Group.
	/// </summary>
	public class TBarChartOptions : TChartOptions, IStackedOptions
	{
		private float fBarOverlap;
		private float fCategoriesOverlap;
		private bool fHorizontal;
		private TStackedMode fStackedMode;
		private ChartLineOptions fSeriesLines;
		private bool fHasShadow;

		public TBarChartOptions(int aAxisNumber, bool aChangeColorsOnEachSeries, int aZOrder, float aBarOverlap, float aCategoriesOverlap, bool aHorizontal, TStackedMode aStackedMode, bool aHasShadow,
			ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, TDataLabel aDefaultLabel, ChartLineOptions aSeriesLines)
			: base(TChartType.Bar, aChangeColorsOnEachSeries, aZOrder, aAxisNumber, aSeriesOptions, aPlotArea, aDefaultLabel)
		{
			fBarOverlap = aBarOverlap;
			fCategoriesOverlap = aCategoriesOverlap;
			fHorizontal = aHorizontal;
			fStackedMode = aStackedMode;
			fHasShadow = aHasShadow;
			// Unlike the base-class arguments, SeriesLines is stored as given, so changes made to
			// the caller's object show up here.
			fSeriesLines = aSeriesLines;
		}

		/// <summary>
		/// How much of one bar is superimposed in the next one.
		/// This can be negative, in which case the bars will be space appart.
		/// </summary>
		public float BarOverlap
		{
			get{return fBarOverlap;}
			set {fBarOverlap = value;}
		}

		/// <summary>
		/// How much are the diferent bar series in the same category overlaped. 
		/// This can be negative, in which case the categories will be space appart.
		/// </summary>
		public float CategoriesGap
		{
			// CategoriesGap reads and writes the value passed in as aCategoriesOverlap.
			get{return fCategoriesOverlap;}
			set {fCategoriesOverlap = value;}
		}

		/// <summary>
		/// If true, the chart will be drawn with an horizontal bar orientation, if false, the chart
		/// will be drawn with a vertical bar orientation.
		/// </summary>
		public bool Horizontal
		{
			get {return fHorizontal;}
			set {fHorizontal = value;}
		}

		public TStackedMode StackedMode
		{
			get {return fStackedMode;}
			set {fStackedMode = value;}
		}

		/// <summary>
		/// Indicates if the charts have shadow.
		/// </summary>
		public bool HasShadow
		{
			get {return fHasShadow;}
			set {fHasShadow = value;}
		}

		/// <summary>
		/// Lines to separate bar series.
		/// </summary>
		public ChartLineOptions SeriesLines
		{
			get{return fSeriesLines;}
			set {fSeriesLines = value;}
		}
	}

	/// <summary>
	/// Options for a chart group that is an area or a line.
	/// </summary>
	public class TAreaLineChartOptions : TChartOptions, IStackedOptions
	{
		private TStackedMode fStackedMode;
		private bool fHasShadow;
		private TChartDropBars fDropBars;

		public TAreaLineChartOptions(TChartType aChartType, int aAxisNumber, bool aChangeColorsOnEachSeries, int aZOrder, TStackedMode aStackedMode, bool aHasShadow, ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, TChartDropBars aDropBars, TDataLabel aDefaultLabel)
			: base(aChartType, aChangeColorsOnEachSeries, aZOrder, aAxisNumber, aSeriesOptions, aPlotArea, aDefaultLabel)
		{
			fStackedMode = aStackedMode;
			fHasShadow = aHasShadow;
			// Drop bars are cloned so they are not shared with the caller. A null argument leaves
			// DropBars null.
			if (aDropBars != null) fDropBars = (TChartDropBars) aDropBars.Clone();
		}

		public TStackedMode StackedMode
		{
			get{return fStackedMode;}
			set {fStackedMode = value;}
		}

		public bool HasShadow
		{
			get {return fHasShadow;}
			set {fHasShadow = value;}
		}

		/// <summary>
		/// Drop bar properties, that only apply if HiLoLines are true.
		/// </summary>
		public TChartDropBars DropBars
		{
			get{return fDropBars;}
			set {fDropBars = value;}
		}
	}

	/// <summary>
	/// Options for a Line Group.
	/// </summary>
	public class TLineChartOptions : TAreaLineChartOptions
	{
		public TLineChartOptions(int aAxisNumber, bool aChangeColorsOnEachSeries, int aZOrder, TStackedMode aStackedMode, bool aHasShadow, ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, TChartDropBars aDropBars, TDataLabel aDefaultLabel) 
			: base(TChartType.Line, aAxisNumber, aChangeColorsOnEachSeries, aZOrder, aStackedMode, aHasShadow, aSeriesOptions, aPlotArea, aDropBars, aDefaultLabel)
		{
		}
	}

	/// <summary>
	/// Options for an Area Group.
	/// </summary>
	public class TAreaChartOptions : TAreaLineChartOptions
	{
		public TAreaChartOptions(int aAxisNumber, bool aChangeColorsOnEachSeries, int aZOrder, TStackedMode aStackedMode, bool aHasShadow, ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, TChartDropBars aDropBars, TDataLabel aDefaultLabel) 
			: base(TChartType.Area, aAxisNumber, aChangeColorsOnEachSeries, aZOrder, aStackedMode, aHasShadow, aSeriesOptions, aPlotArea, aDropBars, aDefaultLabel)
		{
		}
	}

	/// <summary>
	/// Options for a Pie Group.
	/// </summary>
	public class TPieChartOptions : TChartOptions
	{
		private int fFirstSliceAngle;
		private int fDonutHoleRadius;
		private bool fHasShadow;
		private bool fLeaderLines;
		private ChartLineOptions fLeaderLineStyle;
	
		public TPieChartOptions(int aAxisNumber, bool aChangeColorsOnEachSeries, int aZOrder, int aFirstSliceAngle, int aDonutRadius, bool aHasShadow,
			bool aLeaderLines, ChartLineOptions aLeaderLineStyle, ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, TDataLabel aDefaultLabel) 
			: base(TChartType.Pie, aChangeColorsOnEachSeries, aZOrder, aAxisNumber, aSeriesOptions, aPlotArea, aDefaultLabel)
		{
			// Assigned to the field directly, so the wrap done by the FirstSliceAngle setter does
			// not apply to the constructor value; 400 is kept as 400.
			fFirstSliceAngle = aFirstSliceAngle;
			fDonutHoleRadius = aDonutRadius;
			fHasShadow = aHasShadow;
			fLeaderLines = aLeaderLines;
			// The leader line style is cloned, and null stays null. Whether leader lines are shown
			// is held separately in LeaderLines.
			if (aLeaderLineStyle != null) fLeaderLineStyle = (ChartLineOptions)aLeaderLineStyle.Clone();
		}

		/// <summary>
		/// How much is the fist pie slice rotated from the 12 o'clock position.
		/// </summary>
		public int FirstSliceAngle
		{
			get{return fFirstSliceAngle;}
			// The setter wraps the angle into -359..359. For example, 370 becomes 10 and 720
			// becomes 0. Because % keeps the sign in C#, -390 becomes -30.
			set {fFirstSliceAngle = value % 360;}
		}

		/// <summary>
		/// Size of the donut hole expressed as a percent of the total width of the chart.
		/// </summary>
		/// <remarks>Note that if the value is 100, the excel file will not be updated, but FlexCel will draw a Doughnut
		/// with radius 50).</remarks>
		public int DonutRadius
		{
			get{return fDonutHoleRadius;}
			// Stored as given; no range check is made here.
			set {fDonutHoleRadius = value;}
		}

		/// <summary>
		/// Indicates if the charts have shadow.
		/// </summary>
		public bool HasShadow
		{
			get {return fHasShadow;}
			set {fHasShadow = value;}
		}

		public bool LeaderLines
		{
			get {return fLeaderLines;}
			set {fLeaderLines = value;}
		}

		public ChartLineOptions LeaderLineStyle
		{
			get {return fLeaderLineStyle;}
			set {fLeaderLineStyle = value;}
		}
	}

	/// <summary>
	/// Options for a Scatter Group.
	/// </summary>
	public class TScatterChartOptions : TChartOptions
	{
		private int fBubblePercentRatio;
		private TBubbleSizeType fBubbleType;
		private bool fIsBubbleChart;
		private bool fShowNegativeBubbles;
		private bool fBubblesHaveShadow;
		public TScatterChartOptions(int aAxisNumber, bool aChangeColorsOnEachSeries, int aZOrder, 
			ChartSeriesOptions aSeriesOptions, TChartPlotArea aPlotArea, int aBubblePercentRatio, TBubbleSizeType aBubbleSizeType, bool aIsBubbleChart, bool aShowNegativeBubbles, bool aBubblesHaveShadow, TDataLabel aDefaultLabel) 
			: base(TChartType.Scatter, aChangeColorsOnEachSeries, aZOrder, aAxisNumber, aSeriesOptions, aPlotArea, aDefaultLabel)
		{
			fBubblePercentRatio = aBubblePercentRatio;
			fBubbleType = aBubbleSizeType;
			fIsBubbleChart = aIsBubbleChart;
			fShowNegativeBubbles = aShowNegativeBubbles;
			fBubblesHaveShadow = aBubblesHaveShadow;
		}

		/// <summary>
		/// Diameter of a bubble.  If Excel is to honor the bubble radius value, the value of the
		/// bubble radius for each point on the chart should not exceed 50 percent of the smaller of
		/// either the height or the width (whichever is smaller) of the chart area.
		/// </summary>
		public int BubblePercentRatio
		{
			get{return fBubblePercentRatio;}
			set {fBubblePercentRatio = value;}
		}

		/// <summary>
		/// Indicates whether the bubble size represents the diameter or area of the displayed bubble.
		/// </summary>
		public TBubbleSizeType BubbleSizeType
		{
			get{return fBubbleType;}
			set {fBubbleType = value;}
		}

		/// <summary>
		/// If true, this chart is a bubble chart.
		/// </summary>
		public bool IsBubbleChart
		{
			get{return fIsBubbleChart;}
			set {fIsBubbleChart = value;}
		}

		/// <summary>
		/// If IsBubbleChart is true and this value is false, data with negative bubble values will not be drawn.
		/// </summary>
		public bool ShowNegativeBubbles
		{
			get{return fShowNegativeBubbles;}
			set {fShowNegativeBubbles = value;}
		}

		/// <summary>
		/// True if bubbles are drawn with shadows.
		/// </summary>
		public bool BubblesHaveShadow
		{
			get{return fBubblesHaveShadow;}
			set {fBubblesHaveShadow = value;}
		}
	}

	/// <summary>
	/// Options for a Chart frame.
	/// </summary>
	public class TChartFrameOptions: System.ICloneable
	{
		private ChartLineOptions fLineOptions;
		private ChartFillOptions fFillOptions;
		private TShapeOptionList fExtraOptions;

		public TChartFrameOptions(ChartLineOptions aLineOptions, ChartFillOptions aFillOptions, TShapeOptionList aExtraOptions)
		{
			// The three parts are stored by reference. Clone is what produces independent copies.
			fLineOptions = aLineOptions;
			fFillOptions = aFillOptions;
			fExtraOptions = aExtraOptions;
		}

		public ChartFillOptions FillOptions
		{
			get{return fFillOptions;}
			set {fFillOptions = value;}
		}

		public ChartLineOptions LineOptions
		{
			get{return fLineOptions;}
			set {fLineOptions = value;}
		}

		/// <summary>
		/// Properties for fields not supported by FlexCel.
		/// </summary>
		public TShapeOptionList ExtraOptions
		{
			get{return fExtraOptions;}
			set {fExtraOptions = value;}
		}

		public object Clone()
		{
			// Each part is cloned on its own, and a null part stays null in the copy.
			ChartLineOptions lo = fLineOptions == null? null : (ChartLineOptions)fLineOptions.Clone();
			ChartFillOptions fo = fFillOptions == null? null : (ChartFillOptions)fFillOptions.Clone();
			TShapeOptionList eo = fExtraOptions == null? null : (TShapeOptionList)fExtraOptions.Clone();

			return new TChartFrameOptions(lo, fo, eo);
		}
	}

	/// <summary>
	/// All the posible options for placing the edges of a chart text relative to the size of the chart.
	/// </summary>
	public class TChartLabelPosition: System.ICloneable
	{
		private TChartLabelPositionMode fTopLeftMode;
		private TChartLabelPositionMode fBottomRightMode;
		private int fX1;
		private int fY1;
		private int fX2;
		private int fY2;

		public TChartLabelPosition(TChartLabelPositionMode aTopLeftMode, TChartLabelPositionMode aBottomRightMode, int aX1, int aY1, int aX2, int aY2)
		{
			// Goes through the properties. The setters only assign, so this has the same effect as
			// setting the fields.
			TopLeftMode = aTopLeftMode;
			BottomRightMode = aBottomRightMode;
			X1 = aX1;
			Y1 = aY1;
			X2 = aX2;
			Y2 = aY2;
		}

		public TChartLabelPositionMode TopLeftMode
		{
			get{return fTopLeftMode;}
			set {fTopLeftMode = value;}
		}
		public TChartLabelPositionMode BottomRightMode
		{
			get{return fBottomRightMode;}
			set {fBottomRightMode = value;}
		}

		/// <remarks>Note that the Value of X1 and Y1 will not be the same as in the file. In the file, these values
		/// are aways measured from the top left corner in 1/1000 unit.</remarks>
		public int X1
		{
			get{return fX1;}
			set {fX1 = value;}
		}
		/// <remarks>Note that the Value of X1 and Y1 will not be the same as in the file. In the file, these values
		/// are aways measured from the top left corner in 1/1000 unit.</remarks>
		public int Y1
		{
			get{return fY1;}
			set {fY1 = value;}
		}
		/// <remarks>Note that the Value of X2 and Y2 will not be the same as in the file. In the file, these values
		/// are aways measured from the bottom right corner in 1/1000 unit.</remarks>
		public int X2
		{
			get{return fX2;}
			set {fX2 = value;}
		}
		/// <remarks>Note that the Value of X2 and Y2 will not be the same as in the file. In the file, these values
		/// are aways measured from the bottom right corner in 1/1000 unit.</remarks>
		public int Y2
		{
			get{return fY2;}
			set {fY2 = value;}
		}

		public object Clone()
		{
			// A shallow copy. The int coordinates are copied by value, and the two mode values are
			// copied as they are.
			return this.MemberwiseClone();
		}
	}

	/// <summary>
	/// Text options.
	/// </summary>
	public class TChartTextOptions: System.ICloneable
	{
		/// <summary>
		/// Position of the text.
		/// </summary>
		public TChartLabelPosition Position;

		private long fX;
		private long fY;
		private long fWidth;
		private long fHeight;

		private TFlxChartFont fFont;
		private THFlxAlignment fHAlign;
		private TVFlxAlignment fVAlign;
		private TBackgroundMode fBackgoundMode;
		private ChartFillOptions fTextColor;
		/// <summary>
		/// Rotation is held as a byte, so only 0 through 255 can be stored.
		/// </summary>
		private byte fRotation;

		/// <summary>
		/// Font.  A null value does not mean a null font: It means that the font will be the same as
		/// the associated element in the parent chart.
		/// </summary>
		public TFlxChartFont Font
		{
			get {return fFont;}
			set {fFont = value;}
		}

		/// <summary>
		/// Text Color.  A null value does not mean Fixed: It means that the TextColor will be the same as
		/// the associated element in the parent chart.
		/// </summary>
		public ChartFillOptions TextColor
		{
			get {return fTextColor;}
			set {fTextColor = value;}
		}

		/// <summary>
		/// Indicates if there is a background for the text.
		/// </summary>
		public TBackgroundMode BackgoundMode
		{
			get {return fBackgoundMode;}
			set {fBackgoundMode = value;}
		}

		/// <summary>
		/// Horizontal alignment for the text.
		/// </summary>
		public THFlxAlignment HAlign
		{
			get {return fHAlign;}
			set {fHAlign = value;}
		}

		/// <summary>
		/// Vertical alignment for the text.
		/// </summary>
		public TVFlxAlignment VAlign
		{
			get {return fVAlign;}
			set {fVAlign = value;}
		}

		public byte Rotation
		{
			get {return fRotation;}
			set {fRotation = value;}
		}
		/// <remarks>Note that X and Y will be negative on the file, but will be positive on the value returned by this method.</remarks>
		public long X
		{
			get{return fX;}
			set {fX = value;}
		}
		/// <remarks>Note that X and Y will be negative on the file, but will be positive on the value returned by this method.</remarks>
		public long Y
		{
			get{return fY;}
			set {fY = value;}
		}
		public long Height
		{
			get{return fHeight;}
			set {fHeight = value;}
		}
		public long Width
		{
			get{return fWidth;}
			set {fWidth = value;}
		}

		public object Clone()
		{
			// MemberwiseClone copies the value fields and copies references for Font, TextColor
			// and the public Position field. Those three are then replaced by clones so the copy
			// shares none of them with the original. Null members stay null.
			TChartTextOptions to = (TChartTextOptions)this.MemberwiseClone();
			if (Font != null) to.Font = (TFlxChartFont)Font.Clone();
			if (TextColor != null) to.TextColor = (ChartFillOptions)TextColor.Clone();
			if (Position != null) to.Position = (TChartLabelPosition)Position.Clone();
			return to;
		}

		public TChartTextOptions() {}
	}

	/// <summary>
	/// Options for a plot area.
	/// </summary>
	public class TChartPlotArea: System.ICloneable
	{
		private TChartFrameOptions fChartFrameOptions;

		public TChartPlotArea(TChartFrameOptions aChartFrameOptions)
		{
			fChartFrameOptions = aChartFrameOptions;
		}

		/// <summary>
		/// Options that control the plot area.
		/// </summary>
		public TChartFrameOptions ChartFrameOptions
		{
			get{return fChartFrameOptions;}
			set {fChartFrameOptions = value;}
		}

		public object Clone()
		{
			// A plot area without frame options clones into one that also has none.
			TChartFrameOptions ch = null;
			if (fChartFrameOptions != null)
			{
				ch = (TChartFrameOptions)fChartFrameOptions.Clone();
			}

			return new TChartPlotArea(ch);
		}
	}

	/// <summary>
	/// Options related to the axis line.
	/// </summary>
	public class TAxisLineOptions: System.ICloneable
	{
		private ChartLineOptions fMainAxis;
		private ChartLineOptions fMajorGridLines;
		private ChartLineOptions fMinorGridLines;
		private ChartLineOptions fWallLines;
		private bool fDoNotDrawLabelsIfNotDrawingAxis;


		/// <summary>
		/// Options for the axis main line.
		/// </summary>
		public ChartLineOptions MainAxis
		{
			get{return fMainAxis;}
			set {fMainAxis = value;}
		}

		/// <summary>
		/// Options for the axis major Grid Lines.
		/// </summary>
		public ChartLineOptions MajorGridLines
		{
			get{return fMajorGridLines;}
			set {fMajorGridLines = value;}
		}

		/// <summary>
		/// Options for the axis minor Grid Lines.
		/// </summary>
		public ChartLineOptions MinorGridLines
		{
			get{return fMinorGridLines;}
			set {fMinorGridLines = value;}
		}

		/// <summary>
		/// Options for the wall around the axis.
		/// </summary>
		public ChartLineOptions WallLines
		{
			get{return fWallLines;}
			set {fWallLines = value;}
		}

		/// <summary>
		/// Indicates reduced graph mode.
		/// </summary>
		/// <remarks>When the flag is unavailable, the control declines to draw tick labels and draws a new text
		/// string positioned at the axis origin. When the flag is available and set, the control declines to draw
		/// tick labels and tick marks. When available and unset, the control draws normally.
		/// The DoNotDrawLabelsIfNotDrawingAxis flag specifies abbreviated drawing in which axis labels and ticks are not drawn.
		/// The chart flags that are set have no effect.</remarks>
		public bool DoNotDrawLabelsIfNotDrawingAxis
		{
			get{return fDoNotDrawLabelsIfNotDrawingAxis;}
			set {fDoNotDrawLabelsIfNotDrawingAxis = value;}
		}

		public object Clone()
		{
			// Starts from an empty instance, so every line option that is null on the source stays
			// null on the copy.
			TAxisLineOptions l = new TAxisLineOptions();
			if (fMainAxis != null) l.fMainAxis = (ChartLineOptions) fMainAxis.Clone();
			if (fMajorGridLines != null) l.fMajorGridLines = (ChartLineOptions) fMajorGridLines.Clone();
			if (fMinorGridLines != null) l.fMinorGridLines = (ChartLineOptions) fMinorGridLines.Clone();
			if (fWallLines != null) l.fWallLines = (ChartLineOptions) fWallLines.Clone();
			// The flag is a bool and copies by value.
			l.DoNotDrawLabelsIfNotDrawingAxis = DoNotDrawLabelsIfNotDrawingAxis;
			return l;
		}
	}

	/// <summary>
	/// Options related to tick and label of the axis.
	/// </summary>
	public class TAxisTickOptions : System.ICloneable
	{
		private TTickType fMajor;
		private TTickType fMinor;
		private TAxisLabelPosition fLabelPosition;
		private TBackgroundMode fBackgroundMode;
		private System.Drawing.Color fLabelColor;
		private int fRotation;

		/// <param name="aMajorTickType">Major tick type.</param>
		/// <param name="aMinorTickType">Minor tick type.</param>
		/// <param name="aLabelPosition">Indicates where the label will be position with respect to the ticks.</param>
		/// <param name="aBackgroundMode">Pattern for the label.</param>
		/// <param name="aLabelColor">Color of the label.</param>
		/// <param name="aRotation">How much the text is rotated from the horizontal in degrees.</param>
		public TAxisTickOptions(TTickType aMajorTickType, TTickType aMinorTickType, TAxisLabelPosition aLabelPosition, 
			TBackgroundMode aBackgroundMode, System.Drawing.Color aLabelColor, int aRotation)
		{
			fMajor = aMajorTickType;
			fMinor = aMinorTickType;
			fLabelPosition = aLabelPosition;
			fBackgroundMode = aBackgroundMode;
			fLabelColor = aLabelColor;
			fRotation = aRotation;
		}
		public TTickType MinorTickType
		{
			get { return fMinor; }
			set{ fMinor = value; }
		}

		public TTickType MajorTickType
		{
			get { return fMajor; }
			set {fMajor = value; }
		}

		public TAxisLabelPosition LabelPosition
		{
			get { return fLabelPosition; }
			set {fLabelPosition = value;}
		}

		public TBackgroundMode BackgroundMode
		{
			get { return fBackgroundMode; }
			set {fBackgroundMode =  value; }
		}

		public System.Drawing.Color LabelColor
		{
			get {return fLabelColor; }
			set {fLabelColor = value; }
		}

		public int Rotation
		{
			get {return fRotation;}
			set {fRotation = value; }
		}

		public object Clone()
		{
			// A shallow copy. LabelColor is a System.Drawing.Color struct and Rotation is an int,
			// so both are copied by value.
			return this.MemberwiseClone();
		}
	}

	/// <summary>
	/// Options related to the range and frequencies of an axis.
	/// </summary>
	public class TAxisRangeOptions : System.ICloneable
	{
		private int fLabelFrequency;
		private int fTickFrequency;
		private bool fValueAxisBetweenCategories;
		private bool fValueAxisAtMaxCategory;
		private bool fReverseCategories;

		/// <param name="aValueAxisBetweenCategories">For value axis: The value axis crosses the category axis between categories.</param>
		/// <param name="aValueAxisAtMaxCategory">For value axis: The value axis is set to cross at the maximum category number.</param>
		/// <param name="aReverseCategories">For category axis: The order of drawing of data series in a 2-D chart is reversed.</param>
		/// <param name="aLabelFrequency">The frequency of category axis labels on the axis.</param>
		/// <param name="aTickFrequency">The label grouping interval, or if tick marks are displayed, the frequency of category axis tick marks.</param>
		public TAxisRangeOptions(int aLabelFrequency, int aTickFrequency, bool aValueAxisBetweenCategories,
			bool aValueAxisAtMaxCategory, bool aReverseCategories)
		{
			fLabelFrequency = aLabelFrequency;
			fTickFrequency = aTickFrequency;
			fValueAxisBetweenCategories = aValueAxisBetweenCategories;
			fValueAxisAtMaxCategory = aValueAxisAtMaxCategory;
			fReverseCategories = aReverseCategories;
		}

		public int LabelFrequency
		{
			get{return fLabelFrequency;}
			set {fLabelFrequency = value;}
		}

		public int TickFrequency
		{
			get{return fTickFrequency;}
			set {fTickFrequency = value;}
		}

		public bool ValueAxisBetweenCategories
		{
			get{return fValueAxisBetweenCategories;}
			set {fValueAxisBetweenCategories = value;}
		}

		public bool ValueAxisAtMaxCategory
		{
			get{return fValueAxisAtMaxCategory;}
			set {fValueAxisAtMaxCategory = value;}
		}

		public bool ReverseCategories
		{
			get{return fReverseCategories;}
			set {fReverseCategories = value;}
		}

		public object Clone()
		{
			// All fields are ints and bools, so a shallow copy is fully independent of the
			// original.
			return this.MemberwiseClone();
		}
	}

	/// <summary>
    /// Options for an Axis.
    /// </summary>
    public abstract class TBaseAxis
	{
		private TFlxChartFont fTickLabelFont;
		private TAxisTickOptions fTickOptions;
		private string fNumberFormat;
		private TAxisLineOptions fLineOptions;
		private TAxisRangeOptions fRangeOptions;
		private TDataLabel fCaption;

		protected TBaseAxis(TFlxChartFont aFont, string aNumberFormat, TAxisLineOptions aAxisLineOptions,
			TAxisTickOptions aTickOptions, TAxisRangeOptions aRangeOptions, TDataLabel aCaption)
		{
			// The font and each options object are cloned so the axis does not share them with the
			// caller, and null arguments leave the members null. NumberFormat is a string, which
			// is immutable, so sharing it needs no copy.
			if (aFont == null) fTickLabelFont = null; else fTickLabelFont = (TFlxChartFont) aFont.Clone();
			fNumberFormat = aNumberFormat;
			if (aAxisLineOptions != null) fLineOptions = (TAxisLineOptions)aAxisLineOptions.Clone();
			if (aTickOptions != null) fTickOptions = (TAxisTickOptions)aTickOptions.Clone();
			if (aRangeOptions != null) fRangeOptions = (TAxisRangeOptions)aRangeOptions.Clone();
			if (aCaption != null) fCaption = (TDataLabel) aCaption.Clone();
		}

		public TFlxChartFont Font
		{
			// Font has no setter, so the tick label font can only be given at construction.
			get {return fTickLabelFont;}
		}
		 
		public string NumberFormat
		{
			get {return fNumberFormat;}
			set{fNumberFormat = value;}
		}

		public TAxisLineOptions AxisLineOptions
		{
			get {return fLineOptions;}
			set{fLineOptions = value;}
		}

		public TAxisTickOptions TickOptions
		{
			get {return fTickOptions;}
			set{fTickOptions = value;}
		}

		public TAxisRangeOptions RangeOptions
		{
			get {return fRangeOptions;}
			set{fRangeOptions = value;}
		}

		public TDataLabel Caption
		{
			get {return fCaption;}
			set {fCaption = value;}
		}
	}

	/// <summary>
	/// Defines a category axis. There will be a properties object for each chart that allows to change axis.
	/// </summary>
	public class TCategoryAxis: TBaseAxis
	{
		private int fMin;
		private int fMax;
		private int fMajorValue;
		private int fMajorUnit;
		private int fMinorValue;
		private int fMinorUnit;
		private int fBaseUnit;
		private int fCrossValue;
		private TCategoryAxisOptions fOptions;

		/// <summary>
		/// Creates a new Category Axis with default options.  This axis ignores all values except NumberFormat and Caption.
		/// </summary>
		public TCategoryAxis() : base(null, string.Empty, null, null, null, null) 
		{
			// Min, Max, the units and the cross value stay 0, and all the Auto flags are set
			// instead.
			fOptions = TCategoryAxisOptions.AutoMin | TCategoryAxisOptions.AutoMax | TCategoryAxisOptions.AutoMajor |
				TCategoryAxisOptions.AutoMinor | TCategoryAxisOptions.AutoBase | TCategoryAxisOptions.AutoCrossDate |
				TCategoryAxisOptions.AutoDate;
		}
		public TCategoryAxis(int aMin, int aMax, int aMajorValue, int aMajorUnit, int aMinorValue,
			int aMinorUnit, int aBaseUnit, int aCrossValue, TCategoryAxisOptions aAxisOptions, TFlxChartFont aFont,
			string aNumberFormat, TAxisLineOptions aAxisLineOptions, TAxisTickOptions aTickOptions, TAxisRangeOptions aRangeOptions,
			TDataLabel aCaption)
			: base(aFont, aNumberFormat, aAxisLineOptions, aTickOptions, aRangeOptions, aCaption)
		{
			fMin = aMin;
			fMax = aMax;
			fMajorValue = aMajorValue;
			fMajorUnit = aMajorUnit;
			fMinorValue = aMinorValue;
			fMinorUnit = aMinorUnit;
			fBaseUnit = aBaseUnit;
			fCrossValue = aCrossValue;
			fOptions = aAxisOptions;
		}

		public int Min
		{
			get {return fMin;}
			set{fMin = value;}
		}

		public int Max
		{
			get {return fMax;}
			set{fMax = value;}
		}

		public int MajorValue
		{
			get {return fMajorValue;}
			set{fMajorValue = value;}
		}

		public int MajorUnit
		{
			get {return fMajorUnit;}
			set{fMajorUnit = value;}
		}

		public int MinorValue
		{
			get {return fMinorValue;}
			set{fMinorValue = value;}
		}

		public int MinorUnit
		{
			get {return fMinorUnit;}
			set{fMinorUnit = value;}
		}

		public int BaseUnit
		{
			get {return fBaseUnit;}
			set {fBaseUnit = value;}
		}

		public int CrossValue
		{
			get {return fCrossValue;}
			set {fCrossValue = value;}
		}

		public TCategoryAxisOptions AxisOptions
		{
			get{return fOptions;}
			set{fOptions = value;}
		}
	}

	/// <summary>
	/// Defines a Value Axis. There will be a properties object for each chart that allows to change axis.
	/// </summary>
	public class TValueAxis : TBaseAxis
	{
		private double fMin;
		private double fMax;
		private double fMajor;
		private double fMinor;
		private double fCross;
		private TValueAxisOptions fOptions;

		/// <summary>
		/// Creates a new Value Axis with default options.  This axis ignores all values except NumberFormat and Caption.
		/// </summary>
		public TValueAxis() : base(null, string.Empty, null, null, null, null)
		{
			// Min, Max, Major, Minor and CrossValue stay 0, with all their Auto flags set.
			fOptions = TValueAxisOptions.AutoMin | TValueAxisOptions.AutoMax | TValueAxisOptions.AutoMajor |
				       TValueAxisOptions.AutoMinor | TValueAxisOptions.AutoCross;
		}
		public TValueAxis(double aMin, double aMax, double aMajor, double aMinor, double aCrossValue, TValueAxisOptions aAxisOptions,
			TFlxChartFont aFont,
			string aNumberFormat, TAxisLineOptions aAxisLineOptions, TAxisTickOptions aTickOptions, TAxisRangeOptions aRangeOptions,
			TDataLabel aCaption)
			: base(aFont, aNumberFormat, aAxisLineOptions, aTickOptions, aRangeOptions, aCaption)
		{
			fMin = aMin;
			fMax = aMax;
			fMajor = aMajor;
			fMinor = aMinor;
			fCross = aCrossValue;
			fOptions = aAxisOptions;
		}

		public double Min
		{
			get {return fMin;}
			set{fMin = value;}
		}

		public double Max
		{
			get {return fMax;}
			set{fMax = value;}
		}

		public double Major
		{
			get {return fMajor;}
			set{fMajor = value;}
		}

		public double Minor
		{
			get {return fMinor;}
			set{fMinor = value;}
		}

		public double CrossValue
		{
			get {return fCross;}
			set {fCross = value;}
		}

		public TValueAxisOptions AxisOptions
		{
			get{return fOptions;}
			set{fOptions = value;}
		}
	}

	public class TChartAxis
	{
		/// <summary>
		/// Pairs an axis index and location with its category axis and value axis.
		/// </summary>
		private int fIndex;
		private System.Drawing.Rectangle fAxisLocation;
		private TBaseAxis fCategoryAxis;
		private TValueAxis fValueAxis;

		public TChartAxis(int aIndex, System.Drawing.Rectangle aAxisLocation, TBaseAxis aCategoryAxis, TValueAxis aValueAxis)
		{
			fIndex = aIndex;
			// Rectangle is a struct, so the location is copied by value.
			fAxisLocation = aAxisLocation;

			// A null category axis or value axis is replaced by a default one, so both properties
			// are non-null right after construction. Non-null axes are stored by reference, not
			// cloned.
			if (aCategoryAxis == null)
				fCategoryAxis = new TCategoryAxis();
			else
				fCategoryAxis = aCategoryAxis;

			if (aValueAxis == null)
				fValueAxis = new TValueAxis();
			else
				fValueAxis = aValueAxis;
		}

		public int Index
		{
			get {return fIndex;}
			set {fIndex = value;}
		}

		public System.Drawing.Rectangle AxisLocation
		{
			get {return fAxisLocation;}
			set {fAxisLocation = value;}
		}

		/// <summary>
		/// There is no setter, so the category axis is fixed once the object is constructed. It is
		/// typed as TBaseAxis, so any axis derived from it can be held here.
		/// </summary>
		public TBaseAxis CategoryAxis
		{
			get {return fCategoryAxis;}
		}

		public TValueAxis ValueAxis
		{
			get {return fValueAxis;}
			// The setter accepts null, so after an assignment ValueAxis is no longer guaranteed to
			// be non-null.
			set{fValueAxis = value;}
		}
	}
	/// <summary>
	/// Chart Legend.
	/// </summary>
	public class TChartLegend: System.ICloneable
	{
		private TChartFrameOptions fFrame;
		private long fX;
		private long fY;
		private long fWidth;
		private long fHeight;
		private TChartLegendPos fPlacement;
		private TChartTextOptions fTextOptions;

		public TChartLegend(long aX, long aY, long aWidth, long aHeight, TChartLegendPos aPlacement, TChartFrameOptions aFrame, TChartTextOptions aTextOptions)
		{
			fX = aX;
			fY = aY;
			fWidth = aWidth;
			fHeight = aHeight;
			fPlacement = aPlacement;
			// The frame and text options are stored by reference.
			fFrame = aFrame;
			fTextOptions = aTextOptions;
		}

		public long X
		{
			get{return fX;}
			set {fX = value;}
		}

		public long Y
		{
			get{return fY;}
			set {fY = value;}
		}

		public long Height
		{
			get{return fHeight;}
			set {fHeight = value;}
		}

		public long Width
		{
			get{return fWidth;}
			set {fWidth = value;}
		}

		public TChartLegendPos Placement
		{
			get{return fPlacement;}
			set {fPlacement = value;}
		}

		public TChartFrameOptions Frame
		{
			get{return fFrame;}
			set {fFrame = value;}
		}

		public TChartTextOptions TextOptions
		{
			get{return fTextOptions;}
			set {fTextOptions = value;}
		}

		public object Clone()
		{
			// A shallow copy followed by a deep copy of Frame only. TextOptions still refers to
			// the same TChartTextOptions as the original, so a change made through either legend
			// shows in both.
			TChartLegend l = (TChartLegend)this.MemberwiseClone();
			if (Frame != null) l.Frame = (TChartFrameOptions)fFrame.Clone();
			return l;
		}
	}

	public class TLegendEntryOptions: System.ICloneable
	{
		private bool fEntryDeleted;
		private TChartTextOptions fTextFormat;

		public TLegendEntryOptions(bool aEntryDeleted, TChartTextOptions aTextFormat)
		{
			fEntryDeleted = aEntryDeleted;
			fTextFormat = aTextFormat;
		}

		public bool EntryDeleted
		{
			get {return fEntryDeleted;}
			set {fEntryDeleted = value;}
		}

		public TChartTextOptions TextFormat
		{
			get {return fTextFormat;}
			set {fTextFormat = value;}
		}

		public object Clone()
		{
			TLegendEntryOptions l = (TLegendEntryOptions)this.MemberwiseClone();
			// The text format is cloned so the copy's entry formatting is independent; null stays
			// null.
			if (TextFormat != null) l.TextFormat = (TChartTextOptions)fTextFormat.Clone();
			return l;
		}
	}

	/// <summary>
	/// Gap and Drop Bars controls.
	/// </summary>
	public class TChartDropBars: System.ICloneable
	{
		private TChartOneDropBar fUpBar;
		private TChartOneDropBar fDownBar;
		private ChartLineOptions fDropLines;
		private ChartLineOptions fHiLoLines;

		public TChartDropBars(ChartLineOptions aDropLines, ChartLineOptions aHiLoLines, TChartOneDropBar aUpBar, TChartOneDropBar aDownBar)
		{
			fDropLines = aDropLines;
			fHiLoLines = aHiLoLines;
			fUpBar = aUpBar;
			fDownBar = aDownBar;
		}

		public ChartLineOptions DropLines
		{
			get {return fDropLines;}
			set {fDropLines = value;}
		}

		public ChartLineOptions HiLoLines 
		{
			get {return fHiLoLines;}
			set {fHiLoLines = value;}
		}

		public TChartOneDropBar UpBar
		{
			get {return fUpBar;}
			set {fUpBar = value;}
		}

		public TChartOneDropBar DownBar
		{
			get {return fDownBar;}
			set {fDownBar = value;}
		}

		public object Clone()
		{
			// UpBar and DownBar are cloned, while DropLines and HiLoLines still refer to the same
			// ChartLineOptions as in the original.
			TChartDropBars d  = (TChartDropBars)this.MemberwiseClone();
			if (fUpBar != null) {d.fUpBar = (TChartOneDropBar)fUpBar.Clone();}
			if (fDownBar != null) {d.fDownBar = (TChartOneDropBar)fDownBar.Clone();}
			return d;
		}
	}

	public class TChartOneDropBar: System.ICloneable
	{
		/// <summary>
		/// The field named fLineOptions holds the whole frame exposed as Frame.
		/// </summary>
		private TChartFrameOptions fLineOptions;
		private int fGapWidth;

		public TChartOneDropBar(TChartFrameOptions aFrame, int aGapWidth)
		{
			fLineOptions = aFrame;
			fGapWidth = aGapWidth;
		}

		public TChartFrameOptions Frame
		{
			get {return fLineOptions;}
			set {fLineOptions = value;}
		}

		public int GapWidth
		{
			get {return fGapWidth;}
			set {fGapWidth = value;}
		}

		public object Clone()
		{
			TChartOneDropBar d = (TChartOneDropBar)this.MemberwiseClone();
			// The frame is cloned, and the gap width is an int copied by value.
			if (Frame != null) d.Frame = (TChartFrameOptions)fLineOptions.Clone();
			return d;
		}
	}
	/// <summary>
	/// Data Label Options.
	/// </summary>
	public class TDataLabelOptions: System.ICloneable
	{
		private bool fAutoColor;

		private bool fShowLegendKey;
		private bool fShowSeriesName;
		private bool fShowCategories;
		private bool fShowValues;
		private bool fShowPercents;
		private bool fShowBubbles;
		
		private string fSeparator;

		private TLabelDataValue fDataType;
		private bool fDeleted;
		private TDataLabelPosition fPosition;

		/// <summary>
		/// Ignored: Use from TFlxChartFont instead.
		/// </summary>
		public bool AutoColor
		{
			get {return fAutoColor;}
			set {fAutoColor = value;}
		}

		/// <summary>Specifies whether the legend key is visible for this data point.</summary>
		public bool ShowLegendKey
		{
			get {return fShowLegendKey;}
			set {fShowLegendKey = value;}
		}

		/// <summary>Specifies whether the series name is visible for this data point.</summary>
		public bool ShowSeriesName
		{
			get {return fShowSeriesName;}
			set {fShowSeriesName = value;}
		}

		/// <summary>Specifies whether the category is visible for this data point.</summary>
		public bool ShowCategories
		{
			get {return fShowCategories;}
			set {fShowCategories = value;}
		}
		/// <summary>Specifies whether the value is displayed to the user.</summary>
		public bool ShowValues
		{
			get {return fShowValues;}
			set {fShowValues = value;}
		}
		/// <summary>Specifies whether the percents is visible for this data point.</summary>
		public bool ShowPercents
		{
			get {return fShowPercents;}
			set {fShowPercents = value;}
		}
		/// <summary>Specifies whether the bubble size is visible for this point.</summary>
		public bool ShowBubbles
		{
			get {return fShowBubbles;}
			set {fShowBubbles = value;}
		}
		/// <summary>Specifies the formatting to use between multiple pieces of label text.</summary>
		public string Separator
		{
			get {return fSeparator;}
			set {fSeparator = value;}
		}

		/// <summary>
		/// DataLabel to use.
		/// </summary>
		public TLabelDataValue DataType
		{
			get {return fDataType;}
			set {fDataType = value;}
		}

		/// <summary>Specifies whether label is deleted. Can not coexist with ShowCategory, ShowValue, etc. Used to set a custom format for a couple of labels in a chart.</summary>
		public bool Deleted
		{
			get {return fDeleted;}
			set {fDeleted = value;}
		}

		/// <summary>
		/// How text is positioned with regard to the chart.
		/// </summary>
		public TDataLabelPosition Position
		{
			get {return fPosition;}
			set {fPosition = value;}
		}

		public object Clone()
		{
			// A shallow copy. The bools copy by value and Separator is an immutable string.
			// DataType and Position are copied as they are.
			return this.MemberwiseClone();
		}
	}
}
