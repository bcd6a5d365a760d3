using System;
using Support;
namespace FlexCel.Core
{
	/// <summary>
	/// Base class for all types of gradient definitions.
	/// </summary>
	public abstract class TDrawingGradientDef
	{
		/// <summary>
		/// Creates a clone of this gradient definition.
		/// </summary>
		/// <returns>A copy of this object.</returns>
		public virtual TDrawingGradientDef Clone()
		{
			// All fields in the subclasses here are readonly, so a shallow copy gives an
			// independent instance.
			return MemberwiseClone() as TDrawingGradientDef;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public virtual int CompareTo(object obj)
		{
			// The base holds no data, so it always ties. Subclasses call it last, after their own
			// keys.
			return 0;
		}
	}

	/// <summary>
	/// Represents a linear gradient.
	/// </summary>
	public class TDrawingLinearGradient: TDrawingGradientDef
	{
		/// <summary>
		/// Both fields are set once in the constructor and never change.
		/// </summary>
		private readonly double FAngle;
		/// <summary>
		/// Gets the 60000ths of a degree that the gradient color makes with the x axis ist gradient vector
		/// </summary>
		public double Angle
		{
			get
			{
				return FAngle;
			}
		}

		private readonly bool FScaled;
		/// <summary>
		/// Gets if the gradient scales with the object.
		/// </summary>
		public bool Scaled
		{
			get
			{
				return FScaled;
			}
		}


		/// <summary>
		/// Creates a new linear gradient.
		/// </summary>
		/// <param name="aAngle">The angle the gradient makes with the x axis of its vector.</param>
		/// <param name="aScaled">If the gradient will be stretched to the size of the object.</param>
		public TDrawingLinearGradient(double aAngle, bool aScaled)
		{
			FAngle = aAngle;
			FScaled = aScaled;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TDrawingLinearGradient Tg = obj as TDrawingLinearGradient;
			if (Tg == null) return false;
			// Both fields must match exactly. GetHashCode combines the same two fields.
			return (FAngle == Tg.FAngle && FScaled == Tg.FScaled);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TDrawingLinearGradient Tg = obj as TDrawingLinearGradient;
			// Anything that is not a linear gradient, null included, sorts after this one.
			if (Tg == null) return -1;

			// Angle decides first, and Scaled only breaks ties.
			int res = FAngle.CompareTo(Tg.FAngle);
			if (res != 0) return res;

			res = FScaled.CompareTo(Tg.FScaled);
			if (res != 0) return res;

			return base.CompareTo(obj);
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCombiner.CombineHashes(new int[] {
				FAngle.GetHashCode(),
				FScaled.GetHashCode()});
		}
	}

	/// <summary>
	/// Represents a path gradient.
	/// </summary>
	public class TDrawingPathGradient: TDrawingGradientDef
	{
		/// <summary>
		/// Both fields are set once in the constructor and never change.
		/// </summary>
		private readonly TDrawingRelativeRect? FFillToRect;
		/// <summary>
		/// Gets the rectangle the fill encompasses for this path.
		/// </summary>
		public TDrawingRelativeRect? FillToRect
		{
			get { return FFillToRect; }
		}

		private readonly TPathShadeType FPath;
		/// <summary>
		/// Gets the shape of the path for the path gradient.
		/// </summary>
		public TPathShadeType Path
		{
			get { return FPath; }
		}
		/// <summary>
		/// Creates a new path gradient.
		/// </summary>
		/// <param name="aFillToRect">Specifies the rectangle the fill encompasses for this path.</param>
		/// <param name="aPath">Specifies the shape of the path for the path gradient.</param>
		public TDrawingPathGradient(TDrawingRelativeRect? aFillToRect, TPathShadeType aPath)
		{
			FFillToRect = aFillToRect;
			FPath = aPath;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TDrawingPathGradient Tg = obj as TDrawingPathGradient;
			if (Tg == null) return false;
			// Two null rectangles compare equal, but a null rectangle and a present one do not.
			return (FillToRect == Tg.FillToRect && Path == Tg.Path);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TDrawingPathGradient Tg = obj as TDrawingPathGradient;

			if (Tg == null) return -1;

			int res;

			// A missing rectangle sorts before a present one. When both are missing, the path
			// shape decides.
			if (FillToRect == null)
			{
				if (Tg.FillToRect != null) return -1;
			}
			else
			{
				if (Tg.FillToRect == null) return 1;
				res = FillToRect.Value.CompareTo(Tg.FillToRect.Value);
				if (res != 0) return res;
			}

			res = Path.CompareTo(Tg.Path);
			if (res != 0) return res;

			return base.CompareTo(obj);
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Uses the same two fields as Equals, so equal gradients hash alike.
			return HashCombiner.CombineHashes(new int[] {
				//Nullable<TDrawingRelativeRect> already has a hashCode, so a null value won't throw.
				FillToRect.GetHashCode(),
				Path.GetHashCode()});
		}
	}
}
