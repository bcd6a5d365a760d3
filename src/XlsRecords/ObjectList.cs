/*
 * A lazily created list of FormatItem values. The static Add creates the list on the first
 * non-null item and ignores nulls, so an empty list is represented by null. Equality compares the
 * items in order. Clone copies each item's Data into a new FormatItem, and the static Clone
 * returns null for a null list.
 */
using System;
using System.Collections.Generic;

namespace XlsRecords
{
	internal class ObjectList
	{
		private List<FormatItem> items;

		private ObjectList()
		{
			items = new List<FormatItem>();
		}

		/// <summary>
		/// The list is passed by ref so that a caller's null field is replaced by the newly created
		/// list.
		/// </summary>
		internal static void Add(ref ObjectList list, FormatItem value)
		{
			if (value == null) return;
			if (list == null) list = new ObjectList();
			list.items.Add(value);
		}

		internal int Count
		{
			get { 
				return items.Count;
			}
		}

		internal FormatItem this[int index]
		{
			get {	
				return items[index]; 
			}
		}

		public override bool Equals(object obj)
		{
			ObjectList nl = obj as ObjectList;
			if (nl == null )return false;
			if (items.Count != nl.items.Count) return false;
			for (int i = 0; i < items.Count; i++)
			{
				if (!object.Equals(items[i], nl.items[i])) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		internal ObjectList Clone()
		{
			ObjectList res = new ObjectList();
			foreach (FormatItem h in items)
			{
				res.items.Add(new FormatItem(h.Data));
			}

			return res;
		}

		internal static ObjectList Clone(ObjectList c)
		{
			if (c == null) return null;
			return c.Clone();
		}
	}
}
