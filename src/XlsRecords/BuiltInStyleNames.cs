using System.Globalization;

namespace XlsRecords
{
	/// <summary>
	/// Names of the styles Excel has built in, by their id in a STYLE record.
	/// </summary>
	internal static class BuiltInStyleNames
	{
		private static readonly string[] Names = {
			"Normal", "RowLevel_", "ColLevel_", "Comma", "Currency", "Percent", "Comma [0]", "Currency [0]",
			"Hyperlink", "Followed Hyperlink", "Note", "Warning Text", "Emphasis 1", "Emphasis 2", "Emphasis 3",
			"Title", "Heading 1", "Heading 2", "Heading 3", "Heading 4", "Input", "Output", "Calculation",
			"Check Cell", "Linked Cell", "Total", "Good", "Bad", "Neutral", "Accent1", "20% - Accent1",
			"40% - Accent1", "60% - Accent1", "Accent2", "20% - Accent2", "40% - Accent2", "60% - Accent2",
			"Accent3", "20% - Accent3", "40% - Accent3", "60% - Accent3", "Accent4", "20% - Accent4",
			"40% - Accent4", "60% - Accent4", "Accent5", "20% - Accent5", "40% - Accent5", "60% - Accent5",
			"Accent6", "20% - Accent6", "40% - Accent6", "60% - Accent6", "Explanatory Text" };

		/// <summary>The name of a built-in style; the outline styles (1 and 2) carry their level, from 1.</summary>
		internal static string GetName(byte id, int level)
		{
			if (id >= Names.Length) return null;
			if (id == 1 || id == 2) return Names[id] + (level + 1).ToString(CultureInfo.InvariantCulture);
			return Names[id];
		}
	}
}
