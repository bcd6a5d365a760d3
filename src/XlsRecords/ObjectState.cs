/*
 * Holds an object's row span, order, hidden and locked flags, and a tag.
 */
using FlexCel.Core;

namespace XlsRecords
{
	internal class ObjectState
	{
		internal int StartRow;
		internal int EndRow;
		internal int Order;
		internal bool IsHidden;
		internal bool IsLocked;
		internal object Tag;
	}
}
