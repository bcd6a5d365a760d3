/*
 * Orders shape properties by ascending ZOrder, so ShapeGrid keeps query results sorted and spots
 * duplicates.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace App.Spreadsheets {
	internal class ShapePropertiesComparer: IComparer<TShapeProperties> {

#nullable disable
		public int Compare(TShapeProperties a, TShapeProperties b)
		{
			return a.ZOrder.CompareTo(b.ZOrder);
		}
#nullable restore
	}
}
