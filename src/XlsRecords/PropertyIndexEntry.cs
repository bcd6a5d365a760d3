/*
 * Pairs a property id with an offset; sorting orders entries by Offset alone and ignores
 * PropertyId.
 */
using System;

namespace XlsRecords
{
	internal struct PropertyIndexEntry : IComparable
	{
		internal uint PropertyId;
		internal uint Offset;
		public int CompareTo(object other)
		{
			return Offset.CompareTo(((PropertyIndexEntry)other).Offset);
		}
	}
}
