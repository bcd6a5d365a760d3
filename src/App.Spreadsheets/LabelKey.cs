/*
 * Value key pairing a series index with a chart-options index for LabelMap lookups.
 */
namespace App.Spreadsheets
{
	internal struct LabelKey
	{
		private int seriesIndex;

		private int optionsIndex;

		public LabelKey(int seriesIndex, int optionsIndex)
		{
			this.seriesIndex = seriesIndex;
			this.optionsIndex = optionsIndex;
		}
	}
}
