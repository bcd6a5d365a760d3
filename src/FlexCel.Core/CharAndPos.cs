using System;
using Support;

namespace FlexCel.Core
{
    /// <summary>
    /// Contains the position and a new character when formatting a number with a custom number format.
    /// </summary>
    public struct TCharAndPos
    {
        private int _pos;
        /// <summary>
        /// Position of the character.
        /// </summary>
        public int Pos
        {
            get { return _pos; }
            set { _pos = value; }
        }

        private string _char;
        /// <summary>
        /// Character to replace.
        /// </summary>
        public string Char
        {
            get { return _char; }
            set { _char = value; }
        }

        /// <summary>
        /// Returns true if two instances of TCharAndPos contain the same elements.
        /// </summary>
        /// <param name="obj">This ojbect should be a TCharAndPos.</param>
        /// <returns>True if they contain the same elements.</returns>
        public override bool Equals(object obj)
        {
            // Anything that is not a TCharAndPos, null included, is unequal. Unboxing copies the
            // value, so comparing never changes either side.
            if (!(obj is TCharAndPos)) return false;
            TCharAndPos oth = (TCharAndPos)obj;
            return this == oth;
            
        }

        /// <summary>
        /// Returns true if two instances of TCharAndPos contain the same elements.
        /// </summary>
        /// <param name="o1">Object1 to compare.</param>
        /// <param name="o2">Object2 to compare</param>
        /// <returns>True if they contain the same elements.</returns>
        public static bool operator == (TCharAndPos o1, TCharAndPos o2)
        {
            // Char is compared by string value, not by reference, so two separate strings with the
            // same text are equal. A null Char equals only another null.
            return o1.Pos == o2.Pos && o1.Char == o2.Char;
        }

        /// <summary>
        /// Returns true if two instances of TCharAndPos don't contain the same elements.
        /// </summary>
        /// <param name="o1">Object1 to compare.</param>
        /// <param name="o2">Object2 to compare</param>
        /// <returns>False if they contain the same elements.</returns>
        public static bool operator !=(TCharAndPos o1, TCharAndPos o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Calculates a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // The hash must use the same fields as ==, so that equal values hash alike. Add any
            // new field both here and to ==.
            return HashCombiner.HashObjects(new object[] { Pos, Char });
        }
    }
}
