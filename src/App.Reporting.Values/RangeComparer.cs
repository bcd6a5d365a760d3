/*
 * Classifies how two cell ranges relate by testing in a fixed order: identical bounds, then
 * disjoint, then containment either way, with partial overlap as the fallback.
 */
using FlexCel.Core;

namespace App.Reporting.Values
{
	internal static class RangeComparer
	{
		internal static AnchorKind CompareRanges(TXlsCellRange range1, TXlsCellRange range2)
		{
			if ((range1.Left == range2.Left) && (range1.Top == range2.Top) && (range1.Right == range2.Right) && (range1.Bottom == range2.Bottom))
			{
				return AnchorKind.Same;
			}

			// Bounds are inclusive, so ranges that share only an edge row or column count as
			// overlapping, not disjoint.
			if ((range1.Right < range2.Left) || (range1.Left > range2.Right) || (range1.Bottom < range2.Top) || (range1.Top > range2.Bottom))
				return AnchorKind.None;

			if ((range1.Left <= range2.Left) && (range1.Top <= range2.Top) && (range1.Right >= range2.Right) && (range1.Bottom >= range2.Bottom))
				return AnchorKind.Range2InRange1;

			if ((range2.Left <= range1.Left) && (range2.Top <= range1.Top) && (range2.Right >= range1.Right) && (range2.Bottom >= range1.Bottom))
				return AnchorKind.Range1InRange2;

			return AnchorKind.Overlap;
		}
	}
}
