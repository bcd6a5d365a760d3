/*
 * Declares IntList, a List<int> subclass with an internal constructor and no members of its own.
 */
using System.Collections.Generic;

namespace Support
{
	internal class IntList: List<int>
	{
		internal IntList()
		{
		}
	}
}
