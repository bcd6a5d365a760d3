/*
 * One sortable line, holding its position and key values, compared key by key through an
 * IComparer. When no comparer is supplied, the shared ValueComparer for the workbook's date system
 * is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using FlexCel.Core;

namespace XlsRecords
{
	internal class SortRow: IComparable
	{
		internal int Index;
		internal object[] Keys;
		TSortOrder[] sortOrder;
		internal IComparer Comparer;
		
		internal SortRow(int index, object[] keys, TSortOrder[] sortOrder, IComparer comparer, bool date1904)
		{
			this.Index = index;
			this.Keys = keys;
			this.sortOrder = sortOrder;
			if (comparer == null)
			{
                if (date1904)
                    this.Comparer = ValueComparer.Date1904Comparer;
                else
                    this.Comparer = ValueComparer.DefaultComparer;
			}
			else
			{
				this.Comparer = comparer;
			}
		}

		public int CompareTo(object o)
		{
			SortRow i = o as SortRow;
			if (i == null) return -1;
			
            // A line with more keys sorts after one with fewer, before any key is compared.
            if (Keys.Length > i.Keys.Length) return 1;
            if (Keys.Length < i.Keys.Length) return -1;

			for (int j = 0; j < Keys.Length; j++)
			{
				int absResult = Comparer.Compare(Keys[j], i.Keys[j]);
                // Descending flips the result only when both keys are non-null, so with the
                // default comparer empty cells stay last in either order. Keys past the end of
                // sortOrder sort ascending.
                if (Keys[j] != null && i.Keys[j] != null && sortOrder != null && j < sortOrder.Length)
                {
                    if (sortOrder[j] == TSortOrder.Descending) absResult = -absResult;
                }
				if (absResult != 0) return absResult;
			}

			return 0;
		}
	}
}
