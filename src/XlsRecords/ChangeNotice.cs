namespace XlsRecords
{
	/// <summary>
	/// The defined names that are referenced and those deleted while sheets or names are removed,
	/// so the formulas left can point at the names' new positions.
	/// </summary>
	internal class ChangeNotice
	{
		private bool[] referenced;
		private bool[] deleted;
		/// <summary>The external sheet references of the workbook.</summary>
		internal ExternSheetTable ExternSheets;
		/// <summary>The defined names of the workbook.</summary>
		internal NamedRangeList Names;
		/// <summary>True once the names are deleted: the formulas then move their name indexes.</summary>
		internal bool NamesDeleted;

		internal ChangeNotice(int nameCount, ExternSheetTable references, NamedRangeList names)
		{
			// Both arrays are sized by the name count, so an index at or past it throws.
			referenced = new bool[nameCount];
			deleted = new bool[nameCount];
			ExternSheets = references;
			Names = names;
		}

		internal int get_Count()
		{
			return referenced.Length;
		}

		internal bool GetReferenced(int index)
		{
			return referenced[index];
		}

		internal void MarkReferenced(int index)
		{
			referenced[index] = true;
		}

		internal bool IsReferenced(int index)
		{
			return GetReferenced(index);
		}

		internal void MarkDeleted(int index)
		{
			deleted[index] = true;
		}

		internal bool HasDeletions()
		{
			// True once any name is marked deleted.
			return System.Array.IndexOf(deleted, true) >= 0;
		}

		/// <summary>How many names before this one are deleted.</summary>
		internal int Offset(int index)
		{
			// For example, with deleted = {true, false, true, false}, Offset(3) is 2, so name 3
			// moves to index 1.
			int result = 0;
			for (int i = 0; i < index; i++)
			{
				if (deleted[i]) result++;
			}
			return result;
		}
	}
}
