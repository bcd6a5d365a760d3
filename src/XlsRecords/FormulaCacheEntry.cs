/*
 * Caches parsed formulas by a 64-bit key. Each FormulaCacheEntry parses its token bytes once with
 * FormulaTokenParser when it is built, and FormulaCache maps the key to that entry so later
 * lookups reuse its ParsedTokens.
 */
using FlexCel.Core;

namespace XlsRecords
{
    internal class FormulaCacheEntry
    {
        internal ulong Key;
        internal Support.ParsedTokens Formula;

        internal FormulaCacheEntry()
        {
        }

        internal FormulaCacheEntry(NamedRangeList names, ulong hashKey,  byte[] data, int sizeOfArea, int totalSize, Support.FormulaOptions endianness)
        {
            Key = hashKey;
            FormulaTokenParser pt = new FormulaTokenParser();
            Formula = pt.Parse(names, -1, -1, data, sizeOfArea, totalSize, true, endianness);
        }
    }

    internal class FormulaCache
    {
        private System.Collections.Generic.Dictionary<ulong, FormulaCacheEntry> entries;

        internal FormulaCache()
        {
            entries = new System.Collections.Generic.Dictionary<ulong, FormulaCacheEntry>();
        }

        /// <summary>
        /// Returns false and sets p to null when the key is absent.
        /// </summary>
        internal bool TryGetEntry(ulong id, out FormulaCacheEntry p)
        {
            return  entries.TryGetValue(id, out p);
        }

        internal void Add(FormulaCacheEntry p)
        {
            // A later entry with an existing key is ignored, so the first parse for a key is kept
            // and Add never throws on duplicates.
            if (entries.ContainsKey(p.Key)) return;
            entries.Add(p.Key, p);
        }
    }
}
