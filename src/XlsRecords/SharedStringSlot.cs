using System;
using System.Collections.Generic; 
using System.Linq;

namespace XlsRecords
{
	#region Interface
	/// <summary>
	/// Where one XF landed after splitting: its position inside Table.
	/// </summary>
	internal struct SharedStringSlot
	{
		internal int Index;
		internal CellFormatList Table;
		internal bool IsExtended; //true if belongs to array1, false for array2.

		internal SharedStringSlot(int xfOffset, CellFormatList xfList, bool fromArray1)
		{
			this.Index = xfOffset;
			this.Table = xfList;
			this.IsExtended = fromArray1;
		}
	}

	internal class SharedStringSlotList : List<SharedStringSlot>
	{
	}

	/// <summary>
	/// Splits XFs into two lists, remembering each one's original position by slot.
	/// </summary>
	internal class SharedStringTable2
	{
		#region Variables
		CellFormatList cellFormats;	//formats in array 1
		CellFormatList styleFormats;	//formats in array2
		SharedStringSlotList slots;
		#endregion

		#region Constructors
		internal SharedStringTable2(CellFormatList format1, CellFormatList format2)
		{
			cellFormats = format1;
			styleFormats = format2;
			slots = new SharedStringSlotList();
		}
		#endregion

		#region Coalesce external
		internal void ApplyRecords(ExtendedFormatRecordList xfs, WorkbookModel xls)
		{
			// XF values index slots in Add order; values outside that range are skipped.
			foreach (ExtendedFormatRecord item in xfs)
			{
				int idx = item.XF;
				if (idx >= 0 && idx < slots.Count)
				{
					slots[idx].Table.UpdateAt(item, slots[idx].Index, xls);
				}
			}
		}
		#endregion

		#region Coalesce Internal

		internal void Add(XfRecord xf)
		{
			// Style XFs go to array1 (IsExtended true), all others to array2.
			if (xf.IsStyle())
			{
				slots.Add(new SharedStringSlot(cellFormats.Count, cellFormats, true));
				cellFormats.Add(xf);
			}
			else
			{
				slots.Add(new SharedStringSlot(styleFormats.Count, styleFormats, false));
				styleFormats.Add(xf);
			}
		}

		/// <summary>
		/// Gets the new cell format it should point to
		/// </summary>
		internal int MapStandardIndex(int cellFormatIndex)
		{
			// Position 0 maps to -1, not 0, so callers can tell it apart from the fallback.
			if (cellFormatIndex == 0) return -1;
			if (cellFormatIndex < 0 || cellFormatIndex >= slots.Count) return 0;
			// A style XF cannot serve as a cell format, so it falls back to 0.
			if (slots[cellFormatIndex].IsExtended) return 0;
			return slots[cellFormatIndex].Index;
		}

		/// <summary>
		/// Gets the new style (xf) it should point to
		/// </summary>
		internal int MapExtendedIndex(int stylexfIndex)
		{
			if (stylexfIndex < 0 || stylexfIndex >= slots.Count)  //never seen this one, but it is better to return a valid value to be safe.
				return 0;
			// Only XFs stored in array1 are styles here.
			if (!slots[stylexfIndex].IsExtended)  //never seen this one, but it is better to return a valid value to be safe.
				return 0;
			return slots[stylexfIndex].Index;
		}

		/// <summary>
		/// Turns an array2 position into a combined index, e.g. 3 with 10 formats in array1 gives
		/// 13.
		/// </summary>
		internal static int SumIndex(int newFormatSection2Number, int format1Count)
		{
			return newFormatSection2Number + format1Count;
		}

		#endregion

	}
	#endregion
}
