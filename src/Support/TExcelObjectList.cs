using System;
using System.Collections.Generic;
using Support;

namespace Support
{
	internal struct ObjectEntry
	{
		public int Position;
		public long ShapeId;

		public ObjectEntry(int id, long shapeId)
		{
			Position = id;
			ShapeId = shapeId;
		}
	}
}

namespace FlexCel.Core
{
	/// <summary>
	/// Contains a list of objects and a hyperlink to the m_ShapeId for Excel on Excel 2007+ files.
	/// </summary>
	public class TExcelObjectList
	{
		List<ObjectEntry> fStore;
		List<long[]> fCopies;
		List<long> fPartialCopies;
		int fLastTab;

		/// <summary>
		/// Creates a new TExcelObjectList
		/// </summary>
		public TExcelObjectList()
		{
			fStore = new List<ObjectEntry>();
		}

		/// <summary>
		/// Creates a new TExcelObjectList
		/// </summary>
		/// <param name="includeCopies">True if copies of objects for each sheet must be included in the list. This would be used for drawings.
		/// Pass false if no copies for the sheets are supported, and only the m_ShapeId for excel should be included.</param>
		public TExcelObjectList(bool includeCopies) : this()
		{
			if (includeCopies)
			{
				fCopies = new List<long[]>();
				fPartialCopies = new List<long>();
			}
		}

		/// <summary>
		/// Returns true if the list includes copies.
		/// </summary>
		public bool IncludeCopies
		{
			get { return fCopies != null; }
		}

		/// <summary>
		/// Gets the number of items in the list.
		/// </summary>
		public int Count
		{
			get { return fStore.Count; }
		}

		/// <summary>
		/// Gets the id of the object on the list, identified by an index.
		/// </summary>
		public int this[int index]
		{
			get
			{
				return fStore[index].Position;
			}
		}

		/// <summary>
		/// Gets the m_ShapeId of the object on the list that contains this index.
		/// </summary>
		public long ShapeId(int index)
		{
			return fStore[index].ShapeId;
		}

		internal void Add(int id, long  shapeId)
		{
			fStore.Add(new ObjectEntry(id, shapeId));
		}

		internal void Reverse()
		{
			fStore.Reverse();
		}

		internal void AddCopy(int aTab, long aShapeId)
		{
			// Lists built without copies ignore copy calls.
			if (!IncludeCopies) return;
			// Copies must arrive grouped by tab, tabs rising from 0 with none skipped; any other
			// tab throws.
			if (aTab == fLastTab)
			{
				fPartialCopies.Add(aShapeId);
			}
			else if (aTab == fLastTab + 1)
			{
				// Starting the next tab freezes the previous one. Example: AddCopy(0,a) then
				// AddCopy(1,b) gives fCopies [[a]] and open [b], so GetShapeIds(1) returns [a] and
				// GetShapeIds(2) returns [b].
				fCopies.Add(fPartialCopies.ToArray());
				fPartialCopies.Clear();
				fLastTab = aTab;
				fPartialCopies.Add(aShapeId);
			} else 
			{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
			}
		}

		internal long[] GetShapeIds(int aTab)
		{
			// Tab 0 reads the main list in its current order, so a Reverse shows here.
			if (aTab == 0)
			{
				long[] temp = new long[fStore.Count];

				for (int i = 0; i < fStore.Count; i++)
				{
					temp[i] = fStore[i].ShapeId;
				}

				return temp;
			}
			
			// The newest tab is still open in fPartialCopies and is never moved into fCopies.
			if (aTab - 1 == fCopies.Count)
			{
				return fPartialCopies.ToArray();
			}
			
			return fCopies[aTab - 1];
		}
	}
}
