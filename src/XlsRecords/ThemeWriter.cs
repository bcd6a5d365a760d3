using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Writes the theme of a workbook as OpenXml.
	/// </summary>
	internal class ThemeWriter
	{
		internal static string GetSchemeName(TThemeColor color)
		{
			if (color < 0 || (int)color >= SchemeColorMap.Names.Length) return null;
			return SchemeColorMap.Names[(int)color];
		}
	}
}
