using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// Element name tables the xlsx readers build the first time they need them.
	/// </summary>
	internal static class RegistryTables
	{
		internal static class NameTables
		{
			/// <summary>
			/// Static fields start null; each table is filled by the reader that first needs it.
			/// </summary>
			internal static Dictionary<string, int> PivotCacheDefinitionElements;
			internal static Dictionary<string, int> PivotTableDefinitionElements;
		}
	}
}
