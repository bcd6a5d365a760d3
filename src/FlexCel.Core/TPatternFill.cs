using System;
using Support;
namespace FlexCel.Core
{
	/// <summary>
	/// Represents a pattern fill.
	/// </summary>
	public class TPatternFill: TFillStyle
	{
		/// <summary>
		/// Colors and pattern are set once in the constructor. ResolveWithColor returns a new fill
		/// rather than changing this one.
		/// </summary>
		private readonly TDrawingColor FFgColor;
		/// <summary>
		/// Gets the foreground color for the pattern
		/// </summary>
		public TDrawingColor FgColor
		{
			get { return FFgColor; }
		}

		private readonly TDrawingColor FBgColor;
		/// <summary>
		/// Gets the background color for the pattern.
		/// </summary>
		public TDrawingColor BgColor
		{
			get { return FBgColor; }
		}

		private readonly TDrawingPattern FPattern;
		/// <summary>
		/// Gets a preset pattern.
		/// </summary>
		public TDrawingPattern Pattern
		{
			get { return FPattern; }
		}
		/// <summary>
		/// Creates a new PatternFill.
		/// </summary>
		public TPatternFill(TDrawingColor aFgColor, TDrawingColor aBgColor, TDrawingPattern aPattern)
			:base(TFillStyleType.Pattern)
		{
			FFgColor = aFgColor;
			FBgColor = aBgColor;
			FPattern = aPattern;
		}

		internal override TFillStyle ResolveWithColor(TDrawingColor aBasicColor)
		{
			
			// Both colors are rebased on the same basic color, and the pattern is carried over
			// unchanged.
			return new TPatternFill(FFgColor.WithBase(aBasicColor), FBgColor.WithBase(aBasicColor), FPattern);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TPatternFill Tp = obj as TPatternFill;
			if (Tp == null) return false;

			// Equals checks the base part first, while CompareTo checks it last. Either way, every
			// field must match for two fills to be equal.
			if (!base.Equals(obj)) return false;

			return (
				FgColor == Tp.FgColor &&
				BgColor == Tp.BgColor &&
				Pattern == Tp.Pattern);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TPatternFill Tp = obj as TPatternFill;
			// Anything that is not a TPatternFill, null included, sorts after this one.
			if (Tp == null) return -1;

			int res = FgColor.CompareTo(Tp.FgColor);
			if (res != 0) return res;
 
			res = BgColor.CompareTo(Tp.BgColor);
			if (res != 0) return res;
			
			res = Pattern.CompareTo(Tp.Pattern);
			if (res != 0) return res;
			
			return base.CompareTo(obj);
		}


		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Combines the base hash with the three fields that Equals compares.
			return HashCombiner.CombineHashes(new int[] {
				base.GetHashCode(),
				FgColor.GetHashCode(),
				BgColor.GetHashCode(),
				Pattern.GetHashCode()});
		}
	}
}
