using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// The absolute position of an anchored object: left, top, right and bottom, and how it moves with the cells.
	/// </summary>
	internal class AnchorBounds : ICloneable
	{
		private readonly TFlxAnchorType anchorType;
		private readonly long left;
		private readonly long top;
		private readonly long right;
		private readonly long bottom;

		internal AnchorBounds(TFlxAnchorType aAnchorType, long aLeft, long aTop, long aRight, long aBottom)
		{
			anchorType = aAnchorType;
			left = aLeft;
			top = aTop;
			right = aRight;
			bottom = aBottom;
		}

		internal long GetLeft() { return left; }
		internal long GetTop() { return top; }
		internal long GetRight() { return right; }
		internal long GetBottom() { return bottom; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
