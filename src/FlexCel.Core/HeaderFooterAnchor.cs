#region Using directives

using System;
using System.Collections.Generic;

#endregion

namespace FlexCel.Core
{
	#region THeaderOrFooterAnchor

    /// <summary>
    /// Defines a Header or Footer anchor
    /// </summary>
    public class THeaderOrFooterAnchor:ICloneable
    {

        #region Tokens
        /// <summary>
        /// Sizes are held as long, but GetData writes them as 32-bit values.
        /// </summary>
        private long fWidth;
        private long fHeight;
        #endregion

        #region Properties

        /// <summary>
        /// Gets the width of the picture.
        /// </summary>
        public long Width{get{return fWidth;} set{fWidth = value;}}
        /// <summary>
        /// Gets the Height of the picture.
        /// </summary>
        public long Height{get{return fHeight;}  set{fHeight = value;}}

        #endregion

        /// <summary>
        /// Creates a new Header or Footer anchor.
        /// </summary>
        public THeaderOrFooterAnchor(long aWidth, long aHeight)
        {

            Width=aWidth;
            Height=aHeight;
        }

        /// <summary>
        /// The length in bytes of this anchor.
        /// </summary>
    	public byte Length 
        {
            // This is fixed at 8: two 4-byte fields.
            get{return 8;}
        }
        
        /// <summary>
        /// Returns the data of this HeaderOrFooterAnchor.
        /// </summary>
        /// <returns></returns>
		public byte[] GetData()
		{
            byte[] Result = new byte[Length];
            // Width takes bytes 0..3 and Height takes bytes 4..7, in the platform's byte order.
            // Values outside the uint range wrap, and negatives turn into large values.
            BitConverter.GetBytes((uint)Width).CopyTo(Result, 0);
            BitConverter.GetBytes((uint)Height).CopyTo(Result, 4);
			return Result;
		}

		/// <summary>
		/// Returns a copy of this HeaderOrFooterAnchor
		/// </summary>
		/// <returns>A new HeaderOrFooterAnchor with the same values as this HeaderOrFooterAnchor.</returns>
		public object Clone()
		{   
			// Only the two sizes exist, so a new instance is a complete copy.
			return new THeaderOrFooterAnchor(Width, Height); 
		}

		/// <summary>
		/// Returns true if only the values are equal in both Objects.
		/// </summary>
		/// <param name="a1">First Object to compare.</param>
		/// <param name="a2">Second Object to compare.</param>
		/// <returns>True if the objects {a1, a2} contain the same values.</returns>
		public static bool EqualValues(THeaderOrFooterAnchor a1, THeaderOrFooterAnchor a2)
		{
			if(a1==null)return a2==null;
			if(a2==null)return false;
			return a1.fHeight==a2.fHeight&&
				a1.fWidth==a2.fWidth;
		}
    }
	
	#endregion
}
