using System;
namespace FlexCel.Core
{
	/// <summary>
	/// Represents a group fill.
	/// </summary>
	public class TGroupFill: TFillStyle
	{
		/// <summary>
		/// Creates a new TGroupFill.
		/// </summary>
		public TGroupFill():base (TFillStyleType.Group)
		{
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			// A group fill has no data of its own, so two group fills are equal exactly when their
			// base parts are.
			TGroupFill Tg = obj as TGroupFill;
			if (Tg == null) return false;

			return base.Equals(obj);
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TGroupFill Tg = obj as TGroupFill;

			// Non-group fills and null sort after this one.
			if (Tg == null) return -1;
			
			return base.CompareTo(obj);
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
