using System;

namespace Support
{
	/// <summary>
	/// Case sensitive text search, as FIND does.
	/// </summary>
	internal static class StringSearch
	{
		/// <summary>
		/// Position (0 based) of find in within, searching from start; -1 when it isn't there.
		/// </summary>
		internal static int IndexOf(string find, string within, int start)
		{
			if (start < 0 || start > within.Length) return -1;
			return within.IndexOf(find, start, StringComparison.Ordinal);
		}
	}
}
