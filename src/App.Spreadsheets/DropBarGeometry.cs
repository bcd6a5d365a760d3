/*
 * Plain data holder for drop-bar drawing: outline, top, base and end point arrays, per-point and
 * per-segment visibility flags, a baseline and the drop-bar settings.
 */
using FlexCel.Core;

namespace App.Spreadsheets
{
	internal class DropBarGeometry
	{
		internal TPointF[] OutlinePoints;

		internal TPointF[] TopPoints;

		internal TPointF[] BasePoints;

		internal TPointF[] EndPoints;

		internal bool[] PointVisibility;

		internal bool[] SegmentVisibility;

		internal double Baseline;

		internal TChartDropBars DropBars;
	}
}
