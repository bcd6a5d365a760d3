using System;
using Support;

namespace FlexCel.Core
{
	/// <summary>
	/// Struct to hold the information about a text in a drawing element.
	/// </summary>
	public struct TDrawingTextRun : IComparable
	{
		private readonly string fText;
		private readonly TDrawingTextProperties fTextProperties;

		/// <summary>
		/// Creates a new instance of a TDrawingTextRun.
		/// </summary>
		/// <exclude/>
		/// <param name="aText">Text for this element.</param>
		/// <param name="aTextProperties">Properties for aText.</param>
		public TDrawingTextRun(string aText, TDrawingTextProperties aTextProperties)
		{
			fText = aText;
			fTextProperties = aTextProperties;
		}

		/// <summary>
		/// Text for this element.
		/// </summary>
		public string Text {get {return fText;}}

		/// <summary>
		/// Defines how Text is formatted.
		/// </summary>
		public TDrawingTextProperties TextProperties {get {return fTextProperties;}}

		#region IComparable Members
		/// <summary>
		/// Compares this structure to another structure.
		/// </summary>
		/// <param name="obj">Another <see cref="TDrawingTextRun"/> instance</param>
		public int CompareTo(Object obj)
		{
			// Any object that is not a TDrawingTextRun, null included, sorts before this run, so
			// Equals returns false for it.
			if (!(obj is TDrawingTextRun))
			{
				return -1;
			}

			TDrawingTextRun op = (TDrawingTextRun)obj;

			int ret;
			// A null text sorts before any non-null text. Two null texts fall through to compare
			// the properties.
			if (this.fText == null)
			{
				if (op.fText != null)
				{
					return -1;
				}
			}
			else
			{
                // String.CompareTo uses the current culture and returns a positive value when
                // op.fText is null.
                ret = fText.CompareTo(op.fText);
                if (ret != 0)
                {
                    return ret;
                }
			}

			TDrawingTextProperties p = fTextProperties;

			// Properties decide the order only when both texts are equal or both are null.
			ret = p.CompareTo(op.fTextProperties);
			if (ret != 0)
			{
				return ret;
			}

			return 0;
		}
		#endregion

		/// <summary>
		/// Returns a hash code for this element.
		/// </summary>
		/// <returns>A hash code for this element.</returns>
		public override int GetHashCode()
		{
            // Hashes the same two fields that CompareTo checks, so runs that compare equal hash
            // alike.
            return HashCombiner.HashObjects(new object[] { fText, fTextProperties });
		}

		/// <summary>
		/// Determines whether two elements are equal.
		/// </summary>
		/// <param name="obj">The element to compare to this element.</param>
		/// <returns>True if this elements are equal, False otherwise.</returns>
		public override bool Equals(object obj)
		{
			return CompareTo(obj) == 0;
		}

		/// <summary>
		/// Compares two elements for equality. 
		/// </summary>
		/// <returns>True if o1 is equal to o2; otherwise false.</returns>
        public static bool operator == (TDrawingTextRun o1, TDrawingTextRun o2)
		{
			// Object.Equals boxes both values and ends in the Equals override above, so == follows
			// CompareTo.
			return Object.Equals(o1, o2);
		}

		/// <summary>
		/// Compares two elements for inequality. 
		/// </summary>
		/// <returns>True if o1 is different to o2; otherwise false.</returns>
        public static bool operator != (TDrawingTextRun o1, TDrawingTextRun o2)
		{
			return !Object.Equals(o1, o2);
		}

		/// <summary>
		/// Returns if o1 is less than o2.
		/// </summary>
		public static bool operator < (TDrawingTextRun o1, TDrawingTextRun o2)
		{
			return o1.CompareTo(o2) < 0;
		}

        /// <summary>
        /// Returns if o1 is greater than o2.
        /// </summary>
		public static bool operator > (TDrawingTextRun o1, TDrawingTextRun o2)
		{
			return o1.CompareTo(o2) > 0;
		}

        /// <summary>
        /// Returns the text of this element.
        /// </summary>
        public override string ToString()
        {
            // This returns null when the run was built with a null text.
            return fText;
        }

        /// <summary>
        /// True if this element is a line break.
        /// </summary>
        public bool IsBreak
        {
            get
            {
                // Only the exact one-character string "\n" counts as a break. "\r\n" or text that
                // merely contains a newline does not.
                return fText == '\n'.ToString();
            }
        }
	}
}
