/*
 * Describes a gradient fill as a list of color stops, plus a rotation angle or a rectangle
 * depending on the subclass. Clone copies the object with its own stops array. Equals compares the
 * exact type, then the stops in order, then the subclass fields.
 */
using System;

namespace FlexCel.Core
{
	/// <summary>
	/// A stop of a gradient fill: a color at a position between 0 and 1.
	/// </summary>
	public struct TGradientStop
	{
		public double Position;
		public TExcelColor Color;

		public TGradientStop(double aPosition, TExcelColor aColor)
		{
			Position = aPosition;
			Color = aColor;
		}
	}

	/// <summary>
	/// A gradient fill of a cell.
	/// </summary>
	public abstract class TExcelGradient : ICloneable
	{
		public TGradientStop[] Stops;

		public virtual object Clone()
		{
			// MemberwiseClone shares the Stops array, so it is replaced with a copy. Since
			// TGradientStop is a struct, setting a stop in one object leaves the other unchanged.
			TExcelGradient Result = (TExcelGradient)MemberwiseClone();
			if (Stops != null) Result.Stops = (TGradientStop[])Stops.Clone();
			return Result;
		}

		public override bool Equals(object obj)
		{
			TExcelGradient o = obj as TExcelGradient;
			// The exact type must match, so a linear and a rectangular gradient are never equal.
			// Subclasses can also cast obj once base.Equals has returned true.
			if (o == null || o.GetType() != GetType()) return false;
			if ((Stops == null) != (o.Stops == null)) return false;
			// Two null stop lists count as equal.
			if (Stops == null) return true;
			if (Stops.Length != o.Stops.Length) return false;
			for (int i = 0; i < Stops.Length; i++)
			{
				// Stops are compared in order, so the same stops in another order are not equal.
				if (Stops[i].Position != o.Stops[i].Position || Stops[i].Color != o.Stops[i].Color) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Only the stop count is hashed. Equal objects always have the same count, so the hash
			// stays consistent with Equals.
			return Stops == null ? 0 : Stops.Length;
		}
	}

	public class TExcelLinearGradient : TExcelGradient
	{
		public double RotationAngle;

		public override bool Equals(object obj)
		{
			return base.Equals(obj) && ((TExcelLinearGradient)obj).RotationAngle == RotationAngle;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() ^ RotationAngle.GetHashCode();
		}
	}

	public class TExcelRectangularGradient : TExcelGradient
	{
		public double Left;
		public double Right;
		public double Top;
		public double Bottom;

		public override bool Equals(object obj)
		{
			if (!base.Equals(obj)) return false;
			TExcelRectangularGradient o = (TExcelRectangularGradient)obj;
			return o.Left == Left && o.Right == Right && o.Top == Top && o.Bottom == Bottom;
		}

		public override int GetHashCode()
		{
			// Right and Bottom are left out of the hash. It is still consistent, because equal
			// gradients share Left and Top.
			return base.GetHashCode() ^ Left.GetHashCode() ^ Top.GetHashCode();
		}
	}

	/// <summary>
	/// Ids of the standard document properties (the OLE summary information property ids).
	/// </summary>
	public enum TPropertyId
	{
		None = 0,
		CodePage = 1,
		Title = 2,
		Subject = 3,
		Author = 4,
		Keywords = 5,
		Comments = 6,
		Template = 7,
		LastSavedBy = 8,
		RevisionNumber = 9,
		TotalEditingTime = 10,
		LastPrinted = 11,
		CreateTimeDate = 12,
		LastSavedTimeDate = 13,
		NumberOfPages = 14,
		NumberOfWords = 15,
		NumberOfCharacters = 16,
		Thumbnail = 17,
		NameOfCreatingApplication = 18,
		Security = 19
	}
}
