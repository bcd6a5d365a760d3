#region Uses

using System;
using FlexCel.Render;
using Support;

#endregion

namespace FlexCel.Core
{
	/// <summary>
	/// Represents a line style.
	/// </summary>
	public class TLineStyle: IComparable  //class, so null can be used.
	{
		/// <summary>
		/// Excel default width for lines
		/// </summary>
		public const int DefaultWidth = 9525;

		/// <summary>
		/// Every property can be null, meaning "not set". The public constructors use null for
		/// anything not passed in.
		/// </summary>
		private readonly TFillStyle FFill;
		/// <summary>
		/// Returns the fill of this line style. It can miss all properties (other than width) to indicate no change.
		/// </summary>
		public TFillStyle Fill
		{
			get{return FFill;}
		}

		private readonly int? FWidth;
		/// <summary>
		/// Returns the width of this line style.
		/// </summary>
		public int? Width
		{
			get{return FWidth;}
		}

		private readonly TPenAlignment? FPenAlign;
		/// <summary>
		/// Returns the Pen Align of this line style.
		/// </summary>
		public TPenAlignment? PenAlign
		{
			get{return FPenAlign;}
		}

		private readonly TLineCap? FLineCap;
		/// <summary>
		/// Returns the Line Cap of this line style.
		/// </summary>
		public TLineCap? LineCap
		{
			get{return FLineCap;}
		}

		private readonly TCompoundLineType? FCompoundLineType;
		/// <summary>
		/// Returns the Compound line type of this line style.
		/// </summary>
		public TCompoundLineType? CompoundLineType
		{
			get{return FCompoundLineType;}
		}

		private readonly TLineDashing? FDashing;
		/// <summary>
		/// Returns the Dashing of this line style.
		/// </summary>
		public TLineDashing? Dashing
		{
			get{return FDashing;}
		}

		private readonly TLineJoin? FJoin;
		/// <summary>
		/// Returns the Line join of this line style.
		/// </summary>
		public TLineJoin? Join
		{
			get{return FJoin;}
		}

		private readonly TLineArrow? FHeadArrow;
		/// <summary>
		/// Returns the Line HeadEnd of this line style.
		/// </summary>
		public TLineArrow? HeadArrow
		{
			get{return FHeadArrow;}
		}

		private readonly TLineArrow? FTailArrow;
		/// <summary>
		/// Returns the Line TailEnd of this line style.
		/// </summary>
		public TLineArrow? TailArrow
		{
			get{return FTailArrow;}
		}

		/// <summary>
		/// Only the internal constructor sets this, and the public ones leave it null. It counts in
		/// Equals and CompareTo but not in the hash code.
		/// </summary>
		internal readonly string[] extensions;
		/// <summary>
		/// Creates a new line style with the main fill.
		/// </summary>
		/// <param name="aFill">Fill of this line style. It can miss all properties to indicate no change.</param>
		public TLineStyle(TFillStyle aFill)
			: this(aFill, null, null, null, null,
			  null, null, null, null, null)
		{
		}


		/// <summary>
		/// Creates a new line style with the give fill and width.
		/// </summary>
		/// <param name="aFill">Fill of this line style. It can miss all properties to indicate no change.</param>
		/// <param name="aWidth">Width of this line style.</param>
		public TLineStyle(TFillStyle aFill, int? aWidth)
			: this(aFill, aWidth, null, null, null,
			   null, null, null, null)
		{
		}

		/// <summary>
		/// Creates a new line style with the give fill and width.
		/// </summary>
		/// <param name="aFill">Fill of this line style. It can miss all properties to indicate no change.</param>
		/// <param name="aWidth">Width of this line style.</param>
		/// <param name="aPenAlign">Pen alignment to use for this style.</param>
		/// <param name="aLineCap">Line cap to use for this style.</param>
		/// <param name="aCompoundLineType">Compound line type for this style.</param>
		/// <param name="aDashing">Dashing pattern to use for this style.</param>
		/// <param name="aJoin">Line join to use for this style.</param>
		/// <param name="aHeadArrow">Arrow at the head of the line (first point if open).</param>
		/// <param name="aTailArrow">Arrow at the tail of the line (last point if open).</param>
		public TLineStyle(TFillStyle aFill, int? aWidth, TPenAlignment? aPenAlign, TLineCap? aLineCap, TCompoundLineType? aCompoundLineType, 
			TLineDashing? aDashing, TLineJoin? aJoin, TLineArrow? aHeadArrow, TLineArrow? aTailArrow)
		{
			FFill = aFill;
			FWidth = aWidth;
			FPenAlign = aPenAlign;
			FLineCap = aLineCap;
			FCompoundLineType = aCompoundLineType;
			FDashing = aDashing;
			FJoin = aJoin;
			FHeadArrow = aHeadArrow;
			FTailArrow = aTailArrow;
		}

		internal TLineStyle(TFillStyle aFill, int? aWidth, TPenAlignment? aPenAlign, TLineCap? aLineCap, TCompoundLineType? aCompoundLineType, 
			TLineDashing? aDashing, TLineJoin? aJoin, TLineArrow? aHeadArrow, TLineArrow? aTailArrow, string[] aExtensions)
			:this(aFill, aWidth, aPenAlign, aLineCap, aCompoundLineType, aDashing, aJoin, aHeadArrow, aTailArrow)
		{
			// Runs after the chained constructor has set all the other fields.
			extensions = aExtensions;
		}
	
		#region ICloneable Members

		/// <summary>
		/// Creates a copy of this instance.
		/// </summary>
		/// <returns>A copy of the provided instance.</returns>
		public virtual TLineStyle Clone()
		{
			// Shallow copy: the clone shares the Fill instance and the extensions array with this
			// one. Both are held in readonly fields.
			return (TLineStyle)MemberwiseClone();
		}

		#endregion

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TLineStyle T = obj as TLineStyle;
			if (T == null) return false;

			// Nullable comparisons: two unset values are equal, but an unset value and a set value
			// are not.
			if (Width != T.Width) return false;
			if (PenAlign != T.PenAlign) return false;
			if (LineCap != T.LineCap) return false;
			if (CompoundLineType != T.CompoundLineType) return false;
			if (Dashing != T.Dashing) return false;
			if (Join != T.Join) return false;
			if (HeadArrow != T.HeadArrow) return false;
			if (TailArrow != T.TailArrow) return false;

			// Fill is compared with its own Equals, and two null fills are equal.
			if (!object.Equals(Fill, T.Fill)) return false;

			if (SystemUtils.CompareGenericArrays<string>(extensions, T.extensions) != 0) return false;
			return true;
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Extensions are left out, so styles that differ only there share a hash code. This
			// still agrees with Equals.
			return HashCombiner.HashObjects(new object[] {
				Width,
				PenAlign,
				LineCap,
				CompoundLineType,
				Dashing,
				Join,
				HeadArrow,
				TailArrow,
				Fill});
		}

		/// <summary>
		/// Returns an instance of fill and color transform where color transform doesn't use theme colors.
		/// </summary>
		internal TFillStyle LockShade(TDrawingColor aBasicColor)
		{
			// When there is no fill, the result is null rather than a resolved fill.
			if (FFill == null) return null;

			// ResolveWithColor is overridden per fill type, so each type decides how the basic
			// color applies. TPatternFill, for example, rebases both of its colors.
			return FFill.ResolveWithColor(aBasicColor);
		}

        #region IComparable Members

        public int CompareTo(object obj)
        {
            TLineStyle Css = obj as TLineStyle;
            // Anything that is not a TLineStyle, null included, sorts after this one.
            if (Object.ReferenceEquals(Css, null)) return -1;

            int res;

            // Keys follow the order used by Equals, then fill, then extensions. The first nonzero
            // result decides.
            res = SystemUtils.CompareObjects(Width, Css.Width);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(PenAlign, Css.PenAlign);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(LineCap, Css.LineCap);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(CompoundLineType, Css.CompoundLineType);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(Dashing, Css.Dashing);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(Join, Css.Join);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(HeadArrow, Css.HeadArrow);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(TailArrow, Css.TailArrow);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(Fill, Css.Fill);
			if (res != 0) return res;

			res = SystemUtils.CompareGenericArrays<string>(extensions, Css.extensions);
			if (res != 0) return res;

            return 0;
        }
        #endregion
	}
}
