/*
 * Keeps an ordered list of ChartBuildContext objects addressed by index, and relays range edits,
 * writing, painting and state copies across them. For each range edit, the entry at sr.ObjectId
 * gets the full operation first. Every other entry then gets a reference-update call with
 * sr.FirstIndex and sr.SecondIndex set to its own index, so sr itself is changed by these calls.
 * Removed entries get Disposed only after they have left the list.
 */
using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords 
{
    internal class ComponentList 
    {
        protected List<ChartBuildContext> components;

        internal ComponentList()
		{
            components = new List<ChartBuildContext>();
		}

        /// <summary>
        /// Returns the new entry's index, which is Count before the call; adding to a list of 3
        /// returns 3.
        /// </summary>
        internal int Add(ChartBuildContext el)
        {
            components.Add(el);
            return components.Count - 1;
        }

        internal void InsertComponent(int index, ChartBuildContext el)
        {
            components.Insert(index, el);
        }

		protected void SetComponent(ChartBuildContext value, int index)
		{
            components[index] = value;
		}

        internal ChartBuildContext this[int index]
        {
            get
            {
                return components[index];
            }
            set
            {
                SetComponent(value, index);
            }
        }


        internal int Count
        {
            get { return components.Count; }
        }

        /// <summary>
        /// Removes up to count entries, all at the same index, because each removal shifts later
        /// entries down. It stops early once index reaches the end, so index 4 with count 5 on a
        /// list of 6 removes only two.
        /// </summary>
        internal void RemoveComponents(int index, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (index >= Count) return;

                ChartBuildContext sh = this[index];
                components.RemoveAt(index);
                sh.Disposed();
            }
        }

        /// <summary>
        /// Matches by reference identity, not equality, and searches from the end, so the last
        /// occurrence wins; returns -1 when absent.
        /// </summary>
        internal int IndexOfReference(ChartBuildContext el)
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                if (object.ReferenceEquals(components[i], el)) return i;
            }

            return -1;
        }

        internal void InsertAndCopyRange(TXlsCellRange range, int row_offset, int col_offset, int sheetDest, int numDestSheets, TRangeCopyMode copyMode, TFlxInsertMode insertMode, ObjectLinkInfo sr)
        {           
            TXlsCellRange destRange = range.Offset(row_offset, col_offset);

            components[sr.ObjectId].InsertAndCopyRange(range, row_offset, col_offset, sheetDest, numDestSheets, copyMode, insertMode, sr);

            for (int i = 0; i < this.Count; i++)
            {
                if (i != sr.ObjectId)
                {
                    sr.FirstIndex = i;
                    sr.SecondIndex = i;
                    // Entries other than sr.ObjectId are handed destRange, the offset range,
                    // rather than the source range.
                    components[i].InsertAndCopyRange(destRange, sheetDest, numDestSheets, sr);
                }
            }
        }

        internal void DeleteRange(TXlsCellRange range, int row_offset, int col_offset, ObjectLinkInfo sr)
        {
            components[sr.ObjectId].DeleteRange(range, row_offset, col_offset, sr);

            for (int i = 0; i < this.Count; i++)
            {
                if (i != sr.ObjectId)
                {
                    sr.FirstIndex = i;
                    sr.SecondIndex = i;
                    // Entries other than the one being deleted go through the insert path with
                    // negated offsets, so a delete with row_offset 3 reaches them as -3.
                    components[i].InsertAndCopyRange(range, -row_offset, -col_offset, sr);
                }
            }
        }

        internal void MoveRange(TXlsCellRange range, int row_offset, int col_offset, ObjectLinkInfo sr)
        {
            components[sr.ObjectId].MoveRange(range, row_offset, col_offset, sr);

            for (int i = 0; i < this.Count; i++)
            {
                if (i != sr.ObjectId)
                {
                    sr.FirstIndex = i;
                    sr.SecondIndex = i;
                    components[i].MoveRangeReferences(range, row_offset, col_offset, sr);
                }
            }
        }

        internal void WriteAllComponents(IBinaryWriter writer, RecordWriteContext context)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Set before each write so that context.CurrentComponent names the entry whose
                // WriteData is running.
                context.CurrentComponent = components[i];
                components[i].WriteData(writer, context);
            }
        }

        internal void PaintAllComponents(BiffWriter writer, WorkbookHelper helper)
        {
            for (int i = 0; i < this.Count; i++)
            {
                components[i].Paint(writer, helper);
            }
        }

        /// <summary>
        /// Pairs entries by position and loops over this list's Count, so sheets must hold at least
        /// as many entries.
        /// </summary>
        internal void CopyStateFrom(ComponentList sheets)
        {
            for (int i = 0; i < this.Count; i++)
                components[i].Assign(sheets[i]);
        }

        /// <summary>
        /// Clears every entry whose index lies outside [first, first+count); first 2 and count 3 on
        /// 7 entries touches 0, 1, 5 and 6.
        /// </summary>
        internal void VisitOutsideRange(int first, int count, ChangeNotice ptrClear)
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (i < first || i >= first + count) components[i].Clear_SheetObjPtr(ptrClear);
            }
        }
    }
}
