/*
 * Holds one axis's scale (minimum, maximum, major and minor step, each with an auto flag where
 * present) together with its appearance, layout and label settings. RenderLabel reads
 * HasCustomFrame to decide whether a label is mirrored.
 */
using FlexCel.Core;

namespace App.Spreadsheets
{
	internal class AxisSettings
	{
		internal double Minimum, Maximum, MajorStep, MinorStep;

		internal bool AutoMinimum, AutoStep, AutoMaximum;

		internal double Offset;

		internal float LineWidth;

		internal bool IsVisible;

		internal TFlxChartFont Font;

		internal string Title, Format;

		internal TAxisLineOptions LineOptions;

		internal TAxisTickOptions TickOptions;

		internal TAxisRangeOptions RangeOptions;

		internal bool IsLogScale, HasCustomFrame, IsReversed, IsCrossed;

		internal AxisGridLayout PrimaryLayout, SecondaryLayout, TertiaryLayout;

		internal bool IsDeleted;

		internal object[] Values;

		internal TDataLabel DataLabel;

		/// <summary>
		/// Only the scale values are set here; every other field keeps its default until a caller
		/// assigns it.
		/// </summary>
		internal AxisSettings(double minimum, double maximum, double majorStep, double minorStep, bool autoMinimum, bool autoMaximum, bool autoStep)
		{
			Minimum = minimum;
			Maximum = maximum;
			MajorStep = majorStep;
			MinorStep = minorStep;
			AutoMinimum = autoMinimum;
			AutoMaximum = autoMaximum;
			AutoStep = autoStep;
		}
	}
}
