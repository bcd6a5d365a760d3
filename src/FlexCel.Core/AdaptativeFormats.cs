using System;
using System.Collections.Generic;
using System.Text;
using Support;

namespace FlexCel.Core
{
    /// <summary>
    /// Stores the information needed to use a number format that has wildcards (*).
    /// </summary>
    public class TAdaptativeFormats
    {
        /// <summary>
        /// -1 means there is no wildcard. Any negative value counts as none in IsEmpty.
        /// </summary>
        private int _wildcardPos = -1;
        /// <summary>
        /// Position of the wildcard in the number format. -1 if none. 
        /// </summary>
        public int WildcardPos 
        {
            get { return _wildcardPos; }
            set { _wildcardPos = value; }
        }

        /// <summary>
        /// Kept sorted by ascending Pos with no duplicate positions. The shift, remove and copy
        /// methods stop early based on this order. TCharAndPos is a value type edited in place
        /// inside the array.
        /// </summary>
        private TCharAndPos[] separators;

        ///<summary>
        /// List of positions and characters to replace.
        /// </summary>
        public TCharAndPos[] Separators
        {
            get { return separators; }
            set { separators = value; }
        }

        /// <summary>
        /// A null Separators array and an empty one are treated alike.
        /// </summary>
        public bool IsEmpty
        {
            get { return _wildcardPos < 0 && (Separators == null || Separators.Length == 0); }
        }

        /// <summary>
        /// Converts a number from the floating number to an intermediate format by replacing thousand separators and decimal separators.
        /// </summary>
        /// <param name="s">Original number string in floating point.</param>
        /// <returns>A string where the characters at the positions in <see cref="Separators"/> have been replaced with the stored separators.</returns>
        public string ApplySeparators(string s)
        {
            if (Separators == null || Separators.Length == 0) return s;
            StringBuilder Result = new StringBuilder(s);

            foreach (TCharAndPos cp in Separators)
            {
                // Entries with a null Char are skipped. Each Pos plus its Char length must fall
                // inside s, or the StringBuilder indexer throws.
                if (cp.Char == null) continue;
                for (int i = 0; i < cp.Char.Length; i++)
                {
                    Result[cp.Pos + i] = cp.Char[i];
                }
            }
            return Result.ToString();
        }

        /// <summary>
        /// Adds a new separator to the format. This method should only be called when the object is being created.
        /// </summary>
        /// <param name="Format">Input number format.</param>
        /// <param name="fp">Position on the first char of the separator. If it starts a 2-chars separator, both chars are used.</param>
        /// <param name="sp">Position of the separator in the formatted number.</param>
        public void AddSeparator(string Format, int fp, int sp)
        {
            if (Format == null || Format.Length == 0 || fp >= Format.Length) return;
            string sep = string.Empty + Format[fp];
            // A surrogate pair is kept whole, so a separator never holds half a character.
            if (Windows1252Codec.IsSurrogatePairAt(Format, fp)) sep += Format[fp + 1];
            AddSeparator(sep, sp);
        }

        /// <summary>
        /// Adds a new separator to the format. This method should only be called when the object is being created.
        /// </summary>
        /// <param name="sep">Separator to add.</param>
        /// <param name="sp">Position of the separator in the formatted number.</param>
        public void AddSeparator(string sep, int sp)
        {
            // Inserts in Pos order. Example: positions [2, 6] plus 4 give [2, 4, 6]. An existing
            // Pos only has its Char replaced and the array does not grow.
            int insPos = -1;
            int moved = 0;

            if (Separators == null)
            {
                Separators = new TCharAndPos[1];
                insPos = 0;
            }
            else
            {
                TCharAndPos[] NewSeps = new TCharAndPos[Separators.Length + 1];
                for (int i = 0; i < Separators.Length; i++)
                {
                    if (Separators[i].Pos == sp)
                    {
                        Separators[i].Char = sep;
                        return;
                    }

                    // moved becomes 1 at the first larger Pos, which opens the slot at insPos and
                    // shifts the rest right by one.
                    if (Separators[i].Pos > sp && insPos < 0)
                    {
                        insPos = i;
                        moved = 1;
                    }

                    NewSeps[i + moved] = Separators[i];
                }
                // No larger Pos exists, so the new entry goes into the spare last slot.
                if (moved == 0) insPos = Separators.Length;
                Separators = NewSeps;
            }

            Separators[insPos] = default(TCharAndPos);
            Separators[insPos].Pos = sp;
            Separators[insPos].Char = sep;
        }

        /// <summary>
        /// Appends f2's separators shifted by pos after this object's own. Order holds only if they
        /// land after the existing ones. Example: [1] with f2 [0, 3] at pos 5 gives [1, 5, 8]. An
        /// existing wildcard wins over f2's.
        /// </summary>
        internal void AppendSeparators(TAdaptativeFormats f2, int pos)
        {
            if (WildcardPos < 0 && f2.WildcardPos >= 0) WildcardPos = f2.WildcardPos + pos;

            int pos1 = 0;
            TCharAndPos[] NewSeps;
            if (Separators == null || Separators.Length == 0)
            {
                if (f2.Separators == null || f2.Separators.Length == 0) return;
                // The clone only sizes the array. The loop below rewrites every entry with pos
                // added.
                NewSeps = (TCharAndPos[]) f2.Separators.Clone(); 
            }
            else
            {
                pos1 = Separators.Length;
                if (f2.Separators == null || f2.Separators.Length == 0) return;

                NewSeps = new TCharAndPos[Separators.Length + f2.Separators.Length];
            }

            for (int i = 0; i < pos1; i++) NewSeps[i] = Separators[i];
            for (int i = pos1; i < NewSeps.Length; i++)
            {
                NewSeps[i].Char = f2.Separators[i - pos1].Char;
                NewSeps[i].Pos = f2.Separators[i - pos1].Pos + pos;
            }

            Separators = NewSeps;
        }
        /// <summary>
        /// Removes a char from the input number AF format.
        /// The format has to be modified so it applies to the new number.
        /// </summary>
        /// <param name="p">Position of the removed character.</param>
        /// <param name="count">Number of characters removed.</param>
        internal void RemoveSeparatorAndShift(int p, int count)
        {
            // Walks from the end. Entries after p move left by count, an entry exactly at p is
            // dropped, and the walk stops at the first Pos below p. Example: [2, 5, 8] with p 5
            // and count 1 gives [2, 7].
            if (Separators == null) return;
            int i;
            for (i = Separators.Length - 1; i >= 0; i--)
            {
                if (Separators[i].Pos < p) break;
                if (Separators[i].Pos == p)
                {
                    if (Separators.Length == 1)
                    {
                        // Removing the last entry leaves Separators null, not empty.
                        Separators = null;
                        return;
                    }
                    
                    TCharAndPos[] NewSeparators = new TCharAndPos[Separators.Length - 1];
                    for (int j = 0; j < i; j++) NewSeparators[j] = Separators[j];
                    for (int j = i + 1; j < Separators.Length; j++) NewSeparators[j - 1] = Separators[j];
                    Separators = NewSeparators;
                    break;
                }
                Separators[i].Pos -= count;
            }
        }

        /// <summary>
        /// Inserts a char from the input number AF format.
        /// The format has to be modified so it applies to the new number.
        /// </summary>
        /// <param name="p">Position where the character is inserted.</param>
        internal void ShiftSeparators(int p)
        {
            ShiftSeparators(p, 1);
        }

        /// <summary>
        /// Inserts one or more characters on the input number AF format.
        /// The format has to be modified so it applies to the new number.
        /// </summary>
        /// <param name="p">Position where the character is inserted.</param>
        /// <param name="count">Number of chars to add.</param>
        internal void ShiftSeparators(int p, int count)
        {
            if (Separators == null) return;
           
            int i;
            // Entries at or after p move right by count, including one exactly at p. Example: [2,
            // 5] with p 5 and count 2 gives [2, 7].
            for (i = Separators.Length - 1; i >= 0; i--)
            {
                if (Separators[i].Pos < p) break;
                Separators[i].Pos += count;
            }
        }

        /// <summary>
        /// Extracts the window [index, index + count) and rebases positions to 0. Example: [1, 4,
        /// 9] with index 3 and count 5 gives [1]. A wildcard outside the window stays -1.
        /// </summary>
        internal TAdaptativeFormats CopyTo(int index, int count)
        {
            TAdaptativeFormats af = new TAdaptativeFormats();
            if (WildcardPos >= index && WildcardPos < index + count) af.WildcardPos = WildcardPos - index;

            if (Separators != null)
            {
                // First pass counts the entries in the window to size the array. The break relies
                // on ascending order.
                int resCount = 0;
                foreach (TCharAndPos c in Separators)
                {
                    if (c.Pos >= index)
                    {
                        if (c.Pos >= index + count) break;
                        resCount++;
                    }
                }
                
                if (resCount > 0)
                {
                    af.Separators = new TCharAndPos[resCount];
                    resCount = 0;
                    foreach (TCharAndPos c in Separators)
                    {
                        if (c.Pos >= index)
                        {
                            if (c.Pos >= index + count) break;
                            af.Separators[resCount].Pos = c.Pos - index;
                            af.Separators[resCount].Char = c.Char;
                            resCount++;
                        }
                    }
                }
            }

            return af;
        }

        internal static TAdaptativeFormats CopyTo(TAdaptativeFormats af, int index, int count)
        {
            // A null format yields null rather than an empty object.
            if (af == null) return null;
            return af.CopyTo(index, count);
        }
    }
}
