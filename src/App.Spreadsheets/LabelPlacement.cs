/*
 * Holds where and how one data label is drawn: its rectangle, its anchors with fractional factors,
 * the leader line and its anchor point, and the axes that decide mirroring.
 */
using FlexCel.Core;
using System;
using System.Drawing;

namespace App.Spreadsheets
{
	internal class LabelPlacement : ICloneable
	{
		internal RectangleF Position;

		internal TDataLabel DataLabel;

		internal double Distance;

		internal bool HasLeaderLine;

		internal ChartLineOptions LeaderLine;

		internal LabelHorizontalAnchor HorizontalAnchor;

		internal LabelVerticalAnchor VerticalAnchor;

		internal double HorizontalFactor;

		internal double VerticalFactor;

		internal TPointF AnchorPoint;

		internal AxisSettings HorizontalAxis;

		internal AxisSettings VerticalAxis;

		/// <summary>
		/// New placements anchor left and top, the case in which RenderLabel shifts the text by the
		/// horizontal and vertical factors.
		/// </summary>
		internal LabelPlacement(RectangleF position, TDataLabel dataLabel, double distance)
		{
			Position = position;
			DataLabel = dataLabel;
			Distance = distance;
			HorizontalAnchor = LabelHorizontalAnchor.DA_LEFT;
			VerticalAnchor = LabelVerticalAnchor.DA_TOP;
		}

		/// <summary>
		/// Copies the fields shallowly, then clones DataLabel and LeaderLine so a per-series copy
		/// can change them without touching the original; the axis references stay shared.
		/// </summary>
		public object Clone()
		{
			LabelPlacement obj = (LabelPlacement)MemberwiseClone();
			if (DataLabel != null)
			{
				obj.DataLabel = (TDataLabel)DataLabel.Clone();
			}
			if (LeaderLine != null)
			{
				obj.LeaderLine = (ChartLineOptions)LeaderLine.Clone();
			}
			return obj;
		}
	}
}
