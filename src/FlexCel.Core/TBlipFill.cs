using System;
using Support;

namespace FlexCel.Core
{
	/// <summary>
	/// Represents a blip fill. Immutable type.
	/// </summary>
	public class TBlipFill : TFillStyle
	{
		/// <summary>
		/// Every field is set once in the constructor, and the blip is cloned on the way in, so
		/// this fill holds its own copy of the blip's arrays.
		/// </summary>
		private readonly int FDpi;
		/// <summary>
		/// Gets the resolution of the blip.
		/// </summary>
		public int Dpi 
		{ 
			get{return FDpi;}
		}

		private readonly bool FRotateWithShape;
		/// <summary>
		/// Gets if the blip fill rotates with the shape.
		/// </summary>
		public bool RotateWithShape 
		{ 
			get{return FRotateWithShape;}
		}

		private readonly TBlip FBlip;
		/// <summary>
		/// The blip used to fill the image.
		/// </summary>
		public TBlip Blip
		{
			get{return FBlip;}
		}

		private readonly TDrawingRelativeRect? FSourceRect;
		/// <summary>
		/// Gets the portion of the blip used as a texture. Any portion of the blip not covered by the source
		/// rectangle is not used to fill the image.
		/// </summary>
		public TDrawingRelativeRect? SourceRect
		{
			get{return FSourceRect;}
		}

		private readonly TBlipFillMode FFillMode;
		/// <summary>
		/// Gets how the blip fills the shape.
		/// </summary>
		public TBlipFillMode FillMode
		{
			get{return FFillMode;}
		}


		internal TBlipFill(int aDpi, bool aRotateWithShape, TBlip aBlip, TDrawingRelativeRect? aSourceRect, TBlipFillMode aFillMode)
			:base(TFillStyleType.Blip)
		{
			FDpi = aDpi;
			FRotateWithShape = aRotateWithShape;
			if (aBlip != null)
				FBlip = aBlip.Clone();
			else
				FBlip = null;
			FSourceRect = aSourceRect;
			FFillMode = aFillMode;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TBlipFill A = obj as TBlipFill;
			if (A == null) return false;

			// The base part is checked first. After that, every own field must also match.
			return (base.Equals(obj) && 
				FDpi == A.FDpi &&
				FRotateWithShape == A.FRotateWithShape &&
				object.Equals(FBlip, A.FBlip) &&
				FSourceRect == A.FSourceRect &&
				object.Equals(FFillMode, A.FFillMode));
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TBlipFill Tp = obj as TBlipFill;

			// Anything that is not a TBlipFill, null included, sorts after this one.
			if (Tp == null) return -1;

			int res = FDpi.CompareTo(Tp.FDpi);
			if (res != 0) return res;
			
			res = FRotateWithShape.CompareTo(Tp.FRotateWithShape);
			if (res != 0) return res;

			res = SystemUtils.CompareObjects(FBlip, Tp.FBlip);
			if (res != 0) return res;

			// A missing source rectangle sorts before any present one. When both are missing, the
			// fill mode decides.
			if (FSourceRect == null)
			{
				if (Tp.FSourceRect != null) return -1;
			}
			else
			{
				if (Tp.FSourceRect == null) return 1;
				res = FSourceRect.Value.CompareTo(Tp.FSourceRect.Value);
				if (res != 0) return res;
			}

			res = SystemUtils.CompareObjects(FFillMode, Tp.FFillMode);
			if (res != 0) return res;
		
			// The base part is compared last, only after every own field ties.
			return base.CompareTo(obj);
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Includes the base hash so that it agrees with Equals, which also checks the base.
			return HashCombiner.HashObjects(new object[] {
				base.GetHashCode(),
				FDpi,
				FRotateWithShape,
				FBlip,
				FSourceRect,
				FFillMode});
		}
	}
}
