/*
 * Keeps an ordered list of shape property sets that can be copied, searched by binary search, and
 * grown by appending or by inserting at a position. FindSorted gives correct answers only while
 * the items stay sorted by the same comparer, so callers that need sorted order should insert at
 * the index it reports rather than append.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using FlexCelTrace = System.Diagnostics.Trace;
using Validation = System.Diagnostics.Debug;

namespace Support
{
	internal class ShapePropertiesList
	{
		#region Variables
		List<FlexCel.Core.TShapeProperties> items;
		#endregion

		#region Constructors
		public ShapePropertiesList()
		{
			items = new List<FlexCel.Core.TShapeProperties>();
		}
		#endregion

		#region Properties
		public int Count { get { return items.Count; } }
		public FlexCel.Core.TShapeProperties this[int index]
		{
			get { return items[index]; }
			set { items[index] = value; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Calls Clone on each item, so the new list holds cloned items rather than the same
		/// references.
		/// </summary>
		public ShapePropertiesList Clone()
		{
			ShapePropertiesList ret = new ShapePropertiesList();
			foreach (FlexCel.Core.TShapeProperties properties in items)
			{
				ret.Add(properties.Clone());
			}
			return ret;
		}

		public void Add(FlexCel.Core.TShapeProperties properties)
		{
			items.Add(properties);
		}

		/// <summary>
		/// Returns the index when found; otherwise a negative number whose bitwise complement is
		/// the insertion point, so -3 means insert at 2.
		/// </summary>
		public int FindSorted(FlexCel.Core.TShapeProperties properties, IComparer<FlexCel.Core.TShapeProperties> aComparer)
		{
			return items.BinarySearch(0, items.Count, properties, aComparer);
		}


		public void InsertAt(int i, FlexCel.Core.TShapeProperties properties)
		{
			items.Insert(i, properties);
		}
		#endregion
	}
}
