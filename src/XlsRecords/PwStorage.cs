/*
 * Holds entry details in a list. Each NodeInfo stores a name, position, length, flags, color and
 * kind beside a NodeRecord reference, plus an IsModified flag that starts false.
 */
using System;
using System.Collections.Generic;

using XlsRecords;

#pragma warning disable CS1591

namespace XlsRecords
{
    internal class EntryList : List<NodeInfo>
    {
    }

    internal class NodeInfo
    {
        internal string Name;
        internal int Position;
        internal int Length;
        internal int Flags;
        internal bool IsModified = false;
        internal HorizontalKind Color;
        internal ObjectKind Kind;
        internal NodeRecord Record;

        /// <summary>
        /// Arguments map in order: uForSearch to Position, sOffset to Length and dOffset to Flags.
        /// </summary>
        internal NodeInfo(string strPath, int uForSearch, int sOffset, int dOffset,
            HorizontalKind bgColor, ObjectKind iTab, NodeRecord peAlloc)
        {
            Name = strPath;
            Position = uForSearch;
            Length = sOffset;
            Flags = dOffset;
            Color = bgColor;
            Kind = iTab;
            Record = peAlloc;
        }
    }
}
