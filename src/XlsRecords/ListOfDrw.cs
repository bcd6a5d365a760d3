using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// Base untyped class for a list of drawings
	/// </summary>
	internal class ObjectList2
	{
		/// <summary>
		/// The list of drawings
		/// </summary>
		protected List<EscherRecord> items;

		/// <summary>
		/// True if the list is sorted
		/// </summary>
		protected bool isSorted;

		/// <summary>
		/// Creates a new instance of the list
		/// </summary>
		internal ObjectList2()
			: base()
		{
			isSorted = false;
			items = new List<EscherRecord>();
		}

		internal void DisposeAll()
		{
			// Releases each item but leaves the entries in the list. Null entries are skipped.
			for (int i = 0; i < Count; i++)
			{
				if (this[i] != null)
					this[i].Release();
			}
		}

		/// <summary>
		/// Adds a new drawing to the list
		/// </summary>
		/// <param name="aValue"></param>
		internal void Add(EscherRecord aValue)
		{
			items.Add(aValue);
			isSorted = false;
		}

		internal void InsertAt(int aIndex, EscherRecord aValue)
		{
			items.Insert(aIndex, aValue);
		}


		protected void SetItem(EscherRecord aValue, int aIndex)
		{
			// The replaced item is released first, so it must not be used elsewhere afterwards.
			if (items[aIndex] != null)
				items[aIndex].Release();

			items[aIndex] = aValue;
			isSorted = false;
		}

		/// <summary>
		/// Gets or sets an element in the list. It is a normal get/set method, no insertions are made in the list, the list is just replaced by the new value at the position specified by aIndex
		/// </summary>
		internal EscherRecord this[int aIndex]
		{
			get 
			{
				
				// A negative index reads the first item. An empty list still throws.
				if (aIndex < 0) aIndex = 0;
				return items[aIndex];
			}
			set
			{
				SetItem(value, aIndex);
			}
		}

		internal void SwapItems(int aIndex1, int aIndex2)
		{
			EscherRecord v = items[aIndex1];
			items[aIndex1] = items[aIndex2];
			items[aIndex2] = v;
			isSorted = false;
		}


		internal int Count
		{
			get
			{
				return items.Count;
			}
		}

		/// <summary>
		/// Sorts the list.
		/// </summary>
		internal void Sort()
		{
			// No comparer is passed, so the items need their own ordering.
			items.Sort();
			isSorted = true;
		}

		internal bool Find(EscherRecord aItem, ref int Index)
		{
			// Sorting here reorders the list, so indexes taken before a Find may no longer hold.
			if (!isSorted)
				Sort();

			// A null comparer uses the default ordering of EscherRecord.
			Index = items.BinarySearch(0, items.Count, aItem, null);
			bool Result = Index >= 0;

			// On a miss, the complement gives the insertion point: -3 becomes 2.
			if (Index < 0)
				Index = ~Index;
			return Result;
		}


	    /// <summary>
	    /// Writes all the drawings in the list.
		/// </summary>
		internal void WriteAll(IBinaryWriter aWriter, RecordWriteContext aContext, ShapeContext aSaveData)
		{
			for (int i = 0; i < Count; i++)
			{
				if (items[i] != null)
				{
					items[i].WriteTo(aWriter, aContext, aSaveData);                                    
				}
			}
		}

		/// <summary>
		/// Copies all the items from aList to this list. 
		/// </summary>
		internal void CopyFrom(int anExtraCol, int anExtraRow, ObjectList2 aList, WorksheetParts anOldRowCol, DrawingParts aNewRowCol, ObjectLinkInfo aFormulaRecalc)
		{
            if (aList == null)
                return;

            // Copying a list into itself would add to the list being read, so it is refused.
            if (aList.items == items)
                ErrorHandler.ThrowException(XlsErr.ErrInternal);

			for (int i = 0; i < aList.Count; i++)
			{
				// Each item is cloned with the row and column offsets. Null items are passed to
				// Clone as they are.
				Add(EscherRecord.Clone(aList[i], anExtraCol, anExtraRow, anOldRowCol, aNewRowCol, aFormulaRecalc));
			}
		}


		internal long GetTotalSize()
		{
			long Result = 0;

			for (int i = 0; i < Count; i++)
			{
				if (items[i] != null)
					Result += items[i].GetSize();
			}

			return Result;
		}


		/// <summary>
		/// Removes an item from the list
		/// </summary>
		/// <param name="aIndex"></param>
		internal void RemoveAtAndDispose(int aIndex)
		{
			EscherRecord d = items[aIndex];
			// The item is removed before it is released, so the list never holds a released item.
			items.RemoveAt(aIndex);
			d.Release();
		}

		internal void RemoveAndDispose(EscherRecord d)
		{
			// Release runs even if d was not in the list.
			items.Remove(d);
			d.Release();
		}

		internal int IndexOf(EscherRecord aControl)
		{
			return items.IndexOf(aControl);
		}



	}

	/// <summary>
	/// List of drawings of a specific type.
	/// </summary>
	internal class GenericObjectList<T0>
		where T0:EscherRecord
	{
		protected List<T0> items;

		/// <summary>
		/// Compares two objects in order to sort the list.
		/// </summary>
		protected IComparer<T0> comparer;
		protected bool isSorted;

        /// <summary>
        /// Set by every change shown here, sorting included. Nothing here clears it.
        /// </summary>
        protected bool isDirty;
        
		internal GenericObjectList()
			: base()
		{
			isSorted = false;
			items = new List<T0>();
		}

		/// <summary>
		/// Adds a new drawing to the list
		/// </summary>
		/// <param name="aValue"></param>
		internal void Add(T0 aValue)
		{
			items.Add(aValue);
			isSorted = false;
            isDirty = true;
		}

		protected void SetItem(T0 aValue, int aIndex)
		{
			items[aIndex] = aValue;
            isDirty = true;
		}

		/// <summary>
		/// Gets or sets an element in the list. It is a normal get/set method, no insertions are made in the list, the list is just replaced by the new value at the position specified by aIndex
		/// </summary>
		internal T0 this[int aIndex]
		{
			get 
			{
				return items[aIndex];
			}
			set
			{
				SetItem(value, aIndex);
			}
		}

		internal int Count
		{
			get
			{
				return items.Count;
			}
		}

		internal void UpdateForRange(TXlsCellRange aCellFormulaRange, int aCopyRowCount, int aCopyColCount, ObjectLinkInfo aRecalc, bool aModifyExternal)
		{
			for (int i = 0; i < Count; i++)
			{
				T0 v = this[i];
				// Items must not be null here.
				v.ApplyRange(aCellFormulaRange, aCopyRowCount, aCopyColCount, aRecalc, aModifyExternal);
			}
		}

		internal void UpdateForRangeCells(TXlsCellRange aCellFormulaRange, int aCopyRowCount, int aCopyColCount, ObjectLinkInfo aRecalc)
		{
			for (int i = 0; i < Count; i++)
			{
				T0 v = this[i];
				v.ClearRange(aCellFormulaRange, aCopyRowCount, aCopyColCount, aRecalc);
			}
		}

		/// <summary>
		/// Sorts the list. If the list can not be sorted (non comparable items stored in it, there is no Comparer defined and so on) an exception will be thrown.
		/// </summary>
		internal void Sort()
		{
			// A null comparer falls back to the default ordering of T0.
			items.Sort(comparer);
			isSorted = true;
            isDirty = true;
		}

		internal void RemoveAt(int aIndex)
		{
			items.RemoveAt(aIndex);
			isDirty = true;
		}

		internal void Remove(T0 d)
		{
			items.Remove(d);
		}

	}

    /// <summary>
    /// Object records whose client data formulas follow sheet copies and changes. Each item's
    /// ClientData must be non-null.
    /// </summary>
    internal class ControlList : GenericObjectList<ObjectRecord2>
    {
        internal ControlList()
            : base()
        {
        }


        internal void ApplyFormat(ObjectLinkInfo aRecalc)
        {
            for (int i = 0; i < Count; i++)
            {
                // Points the formulas in each item's client data at the copied sheet.
                items[i].ClientData.MoveFormulasToCopiedSheet(aRecalc);
            }
        }

        internal void ApplyDrawingStyle(ChangeNotice aContainer)
        {
            for (int i = 0; i < Count; i++)
            {
                items[i].ClientData.UpdateFormulas(aContainer);
            }
        }

    }
}
