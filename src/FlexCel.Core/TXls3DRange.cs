using System;

namespace FlexCel.Core
{
    /// <summary>
    /// Defines a 3D range. It defines a start cell in the first sheet and a cell in the last sheet.<br/>
    /// For example the range : Sheet1:Sheet4!A1:B4 represents cells A1, B4, A2, B3, etc plus all cells in Sheets 2 and 3.
    /// </summary>
    public class TXls3DRange:TXlsCellRange 
    {
        /// <summary>
        /// The sheet indexes are not checked, and Sheet1 may exceed Sheet2.
        /// </summary>
        private int fSheet1;
        private int fSheet2;
        
        /// <summary>
        /// Creates a new 3D Range.
        /// </summary>
        /// <param name="aSheet1">Start sheet for this range</param>
        /// <param name="aSheet2">End sheet for this range.</param>
        /// <param name="aFirstRow">First Row of this range.</param>
        /// <param name="aFirstCol">First Column of this range.</param>
        /// <param name="aLastRow">Last Row of this range.</param>
        /// <param name="aLastCol">Last Column of this range.</param>
        public TXls3DRange(int aSheet1, int aSheet2, int aFirstRow, int aFirstCol, int aLastRow, int aLastCol):
            base(aFirstRow, aFirstCol, aLastRow, aLastCol)
        {
            Sheet1 = aSheet1;
            Sheet2 = aSheet2;
        }


        /// <summary>
        /// Creates a new empty 3D Range.
        /// </summary>
        public TXls3DRange(): base()
        {
            this.Sheet1 = 0;
            this.Sheet2 = 0;
        }

        /// <summary>
        /// True is this range has a single cell.
        /// </summary>
        public override bool IsOneCell {
            get {
                // A single cell also requires a single sheet. For example, the same cell on
                // Sheet1:Sheet2 is not one cell.
                if(!base.IsOneCell) return false;
                return Sheet1 == Sheet2;
            }
        }

        /// <summary>
        /// Sheet number where range's top left cell starts.
        /// </summary>
        public int Sheet1{ get{return this.fSheet1;} set{ this.fSheet1 = value;}}
        
        /// <summary>
        /// Sheet number where range's bottom right cell ends.
        /// </summary>
        public int Sheet2{ get{return this.fSheet2;} set{ this.fSheet2 = value;}}


        /// <summary>
        /// Indicates if an object is equal to this range.
        /// </summary>
        /// <param name="obj">Object to compare this range to.</param>
        /// <returns>True if obj is a TXls3DRange and has the same properties as this range.</returns>
        public override bool Equals(object obj)
        {
            // A plain TXlsCellRange with the same cells can pass the base check, so the type is
            // tested next.
            if (!base.Equals(obj)) return false;
            TXls3DRange r = obj as TXls3DRange;
            // Casting to object avoids the overloaded ==, which would call back into Equals.
            if ((object)r == null) return false;
            return Sheet1 == r.Sheet1 && Sheet2 == r.Sheet2;
        }

        /// <summary>
        /// Compare two TXls3DRanges. Will return true if they are equal.
        /// </summary>
        /// <param name="o1"></param>
        /// <param name="o2"></param>
        /// <returns>True if both ranges are equal</returns>
        public static bool operator ==(TXls3DRange o1, TXls3DRange o2)
        {
            // The object casts keep these null tests from recursing into the operator itself.
            return (object)o1 == null ? (object)o2 == null : o1.Equals(o2);
        }

        /// <summary>
        /// Compare two TXls3DRanges. Will return true if they are not equal.
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns>True if both ranges are not equal</returns>
      public static bool operator !=(TXls3DRange s1, TXls3DRange s2)
        {
            return (object)s1 == null ? (object)s2 != null : !s1.Equals(s2);
        }

        /// <summary>
        /// Returns a hashcode for this range.
        /// </summary>
        /// <returns>A hashcode for this range</returns>
        public override int GetHashCode()
        {
            // The base hash is combined with the sheets, so equal ranges hash alike.
            return Support.HashCombiner.CombineHashes(new int[]{base.GetHashCode(), Sheet1, Sheet2});
        }
    }

}
