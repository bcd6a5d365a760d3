/*
 * Pairs a legend entry's text with the index used to look up its marker and styles.
 */
namespace App.Spreadsheets
{
	internal class LegendItem
	{
		internal string Text;

		internal int SeriesIndex;

		internal LegendItem(string text, int seriesIndex)
		{
			Text = text;
			SeriesIndex = seriesIndex;
		}
	}
}
