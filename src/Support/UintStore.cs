using System;
using System.Collections.Generic;

namespace Support
{
	/// <summary>
	/// The values of a UintList.
	/// </summary>
	internal class UintStore : List<uint>
	{
	}
}
