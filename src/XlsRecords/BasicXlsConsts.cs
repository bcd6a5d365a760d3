using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	internal static class VbaStorageNames
	{
		/// <summary>
		/// Storage path with its parts split by null characters.
		/// </summary>
		internal static readonly string VbaStorageKey = '\0' + "Root Entry" + '\0' + "_VBA_PROJECT_CUR";

		/// <summary>
		/// Possible Names of Code Stream names.
		/// </summary>
		internal static readonly string[] CodeStreamNames = new string[] {"_VBA_PROJECT_CUR", "_VBA_PROJECT" };

		/// <summary>
		/// Possible Names of Summary Information Stream names.
		/// </summary>
		internal static readonly string[] SummaryStreamNames = new string[] {"\u0005SummaryInformation", "\u0005DocumentSummaryInformation" };

		public static int MaxRowsForVersion()
		{
			// 4000 rows only when the active version is v97_2003.
			if (FlxConsts.ActiveExcelVersion != TExcelVersion.v97_2003) return 65535;
			return 4000;
		}
	}
}
