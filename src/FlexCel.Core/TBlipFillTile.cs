using System;
using Support;
namespace FlexCel.Core
{
	/// <summary>
	/// Base class that represents a fill mode for blips.
	/// </summary>
	public abstract class TBlipFillMode: IComparable
	{
		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public virtual int CompareTo(object obj)
		{
			// Returns 0 so that a subclass calling base.CompareTo after its own fields leaves the
			// order those fields decided unchanged.
			return 0;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			// Any two fill modes match at this level, so each subclass must add its own type and
			// field checks.
			return obj is TBlipFillMode;
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// A constant hash adds nothing to a subclass's combined hash, which keeps it in step
			// with the Equals above.
			return 0;
		}
	}

	/// <summary>
	/// Represents a  blip fill mode resized to fit.
	/// </summary>
	public class TBlipFillStretch: TBlipFillMode
	{
		private readonly TDrawingRelativeRect FFillRect;
		/// <summary>
		/// Gets a rectangle to stretch the blip to. 
		/// </summary>
		public TDrawingRelativeRect FillRect
		{
			get 
			{ 
				return FFillRect; 
			}
		}

		/// <summary>
		/// Represents a  blip fill mode resized to fit.
		/// </summary>
		/// <param name="aFillRect">Specifies a rectangle to stretch the blip to.</param>
		public TBlipFillStretch(TDrawingRelativeRect aFillRect)
		{
			FFillRect = aFillRect;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TBlipFillStretch A = obj as TBlipFillStretch;
			if (A == null) return false;

			return (base.Equals(obj) && FillRect == A.FillRect);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TBlipFillStretch A = obj as TBlipFillStretch;
			// Anything that is not a TBlipFillStretch, null included, sorts after this one.
			if (A == null) return -1;

			int res = FillRect.CompareTo(A.FillRect);
			if (res != 0) return res;
			return base.CompareTo (obj);
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Hashes the same fields that Equals compares, so equal stretch fills get equal
			// hashes.
			return HashCombiner.CombineHashes(new int[] {
				base.GetHashCode(),
				FillRect.GetHashCode()});
		}
	}

	/// <summary>
	/// Represents a blip fill that follows a tiling method.
	/// </summary>
	public class TBlipFillTile: TBlipFillMode
	{
		private readonly TDrawingRectAlign FAlign;
		/// <summary>
		/// Gets a type of alignment that determines the pixel at this point is
		/// projected relative to the origin of the shape and a negative direction.
		/// </summary>
		public TDrawingRectAlign Align
		{
			get 
			{ 
				return FAlign;
			}
		}
		private readonly TFlipMode FFlip;
		/// <summary>
		/// Gets the direction of the flip for tiling.
		/// </summary>
		public TFlipMode Flip
		{
			get 
			{ 
				return FFlip;
			}
		}

		private readonly TDrawingCoordinate FTx;
		/// <summary>
		/// Gets the x coordinate in EMUs to offset the first tile by.
		/// </summary>
		public TDrawingCoordinate Tx
		{
			get 
			{ 
				return FTx;
			}
		}

		private readonly TDrawingCoordinate FTy;
		/// <summary>
		/// Gets the y coordinate in EMUs to offset the first tile by.
		/// </summary>
		public TDrawingCoordinate Ty
		{
			get 
			{ 
				return FTy;
			}
		}
		
		private readonly double FScaleX;
		/// <summary>
		/// Gets the percentage to horizontally scale the origin by.
		/// </summary>
		public double ScaleX
		{
			get 
			{ 
				return FScaleX;
			}
		}
		
		private readonly double FScaleY;
		/// <summary>
		/// Gets the percentage to vertically scale the origin by.
		/// </summary>
		public double ScaleY
		{
			get 
			{ 
				return FScaleY;
			}
		}

		/// <summary>
		/// Represents a blip fill that follows a tiling method.
		/// </summary>
		public TBlipFillTile(TDrawingRectAlign aAlign, TFlipMode aFlip, TDrawingCoordinate aTx, TDrawingCoordinate aTy, double aScaleX, double aScaleY)
		{
			FAlign = aAlign;
			FFlip = aFlip;
			FTx = aTx;
			FTy = aTy;
			FScaleX = aScaleX;
			FScaleY = aScaleY;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TBlipFillTile A = obj as TBlipFillTile;
			if (A == null) return false;

			return (base.Equals(obj) &&
				Align == A.Align &&
				Flip == A.Flip &&
				Tx == A.Tx &&
				Ty == A.Ty &&
				ScaleX == A.ScaleX &&
				ScaleY == A.ScaleY);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TBlipFillTile A = obj as TBlipFillTile;
			// Anything that is not a TBlipFillTile, null included, sorts after this one.
			if (A == null) return -1;

			// Fields are compared in a fixed order: Align, Flip, Tx, Ty, ScaleX, ScaleY. The first
			// difference decides, so reordering these steps changes the sort order.
			int res = Align.CompareTo(A.Align);
			if (res != 0) return res;

			res = Flip.CompareTo(A.Flip);
			if (res != 0) return res;

			res = Tx.CompareTo(A.Tx);
			if (res != 0) return res;

			res = Ty.CompareTo(A.Ty);
			if (res != 0) return res;

			res = ScaleX.CompareTo(A.ScaleX);
			if (res != 0) return res;

			res = ScaleY.CompareTo(A.ScaleY);
			if (res != 0) return res;

			return base.CompareTo (obj);
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Combines exactly the fields that Equals checks. A field added to Equals must be
			// added here too.
			return HashCombiner.CombineHashes(new int[] {
				base.GetHashCode(),
				Align.GetHashCode(),
				Flip.GetHashCode(),
				Tx.GetHashCode(),
				Ty.GetHashCode(),
				ScaleX.GetHashCode(),
				ScaleY.GetHashCode()});
		}
	}
}
