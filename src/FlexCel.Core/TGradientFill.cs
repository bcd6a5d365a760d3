using System;
using Support;
namespace FlexCel.Core
{
	/// <summary>
	/// Represents a gradient fill.
	/// </summary>
	public class TGradientFill: TFillStyle
	{
		private readonly TDrawingRelativeRect? FTileRect;
		/// <summary>
		/// Gets the rectangle this fill covers when used for a shape.
		/// </summary>
		public TDrawingRelativeRect? TileRect  
		{ 
			get{return FTileRect;}
		}

		private readonly bool FRotateWithShape;
		/// <summary>
		/// If false, the gradient shall be rotated with the shape itself, if true, the gradient is not affected by the rotation of the shape.
		/// </summary>
		public bool RotateWithShape  
		{ 
			get{return FRotateWithShape;}
		}


		private readonly TFlipMode FFlip;
		/// <summary>
		/// The path flip used with TTileRect.
		/// </summary>
		public TFlipMode Flip  
		{ 
			get{return FFlip;}
		}
		
		private readonly TDrawingGradientStop[] FGradientStops;
		/// <summary>
		/// A list of gradient stops for this gradient fill.
		/// </summary>
		public TDrawingGradientStop[] GradientStops  
		{ 
			get{return FGradientStops;}
		}

		private readonly TDrawingGradientDef FGradientDef;
		public TDrawingGradientDef GradientDef  
		{ 
			get{return FGradientDef;}
		}

		/// <summary>
		/// Creates a new gradient fill.
		/// </summary>
		/// <param name="aTileRect">The rectangle this fill covers when used for a shape.</param>
		/// <param name="aRotateWithShape">If false, the gradient shall be rotated with the shape itself, if true, the gradient is not affected by the rotation of the shape.</param>
		/// <param name="aFlip">The path flip used with TTileRect.</param>
		/// <param name="aGradientStops">A list of gradient stops for this gradient fill.</param>
		public TGradientFill(TDrawingRelativeRect? aTileRect, bool aRotateWithShape, TFlipMode aFlip, TDrawingGradientStop[] aGradientStops, TDrawingGradientDef aGradientDef)
			:base(TFillStyleType.Gradient)
		{
			FTileRect = aTileRect;
			FRotateWithShape = aRotateWithShape;
			FFlip = aFlip;
			// The stops are copied into a new array, so later changes to the caller's array do not
			// reach this fill. A null array stays null.
			if (aGradientStops != null)
			{
				FGradientStops = new TDrawingGradientStop[aGradientStops.Length];
				aGradientStops.CopyTo(FGradientStops, 0);
			}
			FGradientDef = aGradientDef;
		}


		/// <summary>
		/// Returns a new fill whose stop colors are rebased on aBasicColor. Positions, tile rect,
		/// rotation and flip are kept as they are, and the gradient definition is cloned rather
		/// than shared with this fill.
		/// </summary>
		internal override TFillStyle ResolveWithColor(TDrawingColor aBasicColor)
		{
			TDrawingGradientStop[] GradientStops = null;
			if (this.GradientStops != null)
			{
				GradientStops = new TDrawingGradientStop[this.GradientStops.Length];
				for (int i = 0; i < this.GradientStops.Length; i++)
				{
					GradientStops[i] = new TDrawingGradientStop(this.GradientStops[i].Position, this.GradientStops[i].Color.WithBase(aBasicColor));
				}
			}


			TDrawingGradientDef GradientDef = null;
			if (this.GradientDef != null)
			{
 #pragma warning disable 612,618
				GradientDef = this.GradientDef.Clone();
 #pragma warning restore 612,618
			}


			return new TGradientFill(FTileRect, FRotateWithShape, FFlip, GradientStops, GradientDef);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TGradientFill Tg = obj as TGradientFill;
			if (Tg == null) return false;

			if (!base.Equals(obj)) return false;

			return (
				TileRect == Tg.TileRect &&
				RotateWithShape == Tg.RotateWithShape &&
				Flip == Tg.Flip &&
				InternalEquals(GradientStops, Tg.GradientStops) &&
				Object.Equals(GradientDef, Tg.GradientDef));
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TGradientFill Tw = obj as TGradientFill;

			if (Tw == null) return -1;

			int res;

			// Ordering: a missing tile rect sorts before a present one. After that come rotation,
			// flip, stops and definition, and the base comparison decides last.
			if (TileRect == null)
			{
				if (Tw.TileRect != null) return -1;
			}
			else
			{
				if (Tw.TileRect == null) return 1;
				res = TileRect.Value.CompareTo(Tw.TileRect.Value);
				if (res != 0) return res;
			}

			res = RotateWithShape.CompareTo(Tw.RotateWithShape);
			if (res != 0) return res;

			res = Flip.CompareTo(Tw.Flip);
			if (res != 0) return res;

			res = SystemUtils.CompareGenericArrays<TDrawingGradientStop>(GradientStops, Tw.GradientStops);
			if (res != 0) return res;

			// A null definition sorts before a non-null one.
			if (GradientDef == null)
			{
				if (Tw.GradientDef != null) return -1;
			}
			else
			{
				res = GradientDef.CompareTo(Tw.GradientDef);
				if (res != 0) return res;
			}
            
			return base.CompareTo(obj);
		}


		private static bool InternalEquals(TDrawingGradientStop[] a, TDrawingGradientStop[] b)
		{
			if (a == null) return (b == null);
			if (b == null) return false;
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i]) return false;
			}
			return true;
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// A null definition hashes as 0, matching Equals, which treats two null definitions as
			// equal.
			int GradientDefHash = (GradientDef == null? 0:GradientDef.GetHashCode());
			return HashCombiner.CombineHashes(new int[] { //ok to hash for gradient def because it is a class,  and we know its behavior. If it is derived, and breaks this, its job to rewrite its own hash.
				base.GetHashCode(),
				TileRect.GetHashCode(),
				RotateWithShape.GetHashCode(),
				Flip.GetHashCode(),
				InternalHashCode(GradientStops),
				GradientDefHash});
		}

		/// <summary>
		/// XOR makes the hash independent of stop order. Equals still compares stops position by
		/// position, so fills that compare equal always hash alike.
		/// </summary>
		private static int InternalHashCode(TDrawingGradientStop[] a)
		{
			int i = 0;

			if (a == null) return 0;
			for (int t = 0; t < a.Length; t++)
			{
				i = i ^ a[t].GetHashCode();
			}

			return i;
		}
	}
}
