using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The names of the theme colors in OpenXml color maps (clrMap, clrMapOvr), in the order of TThemeColor.
	/// </summary>
	internal static class SchemeColorMap
	{
		internal static readonly string[] Names = { "lt1", "dk1", "lt2", "dk2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };

		internal static TThemeColor Parse(string name)
		{
			int index = System.Array.IndexOf(Names, name);
			if (index < 0) return TThemeColor.None;
			return (TThemeColor)index;
		}
	}
}
