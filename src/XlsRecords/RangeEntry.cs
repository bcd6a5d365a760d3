namespace XlsRecords
{
	/// <summary>
	/// An entry of a series group: a SERIESLIST record (the count of the series, then the index of each one) and
	/// the kind of the entry in its group.
	/// </summary>
	internal class RangeEntry : BiffRecord2
	{
		private const int SeriesListRecordId = 0x1016;

		private readonly TextAlignment alignment;

		/// <summary>
		/// Two zero bytes make an empty series list with count 0.
		/// </summary>
		internal RangeEntry(TextAlignment alignment) : base(SeriesListRecordId, new byte[2])
		{
			this.alignment = alignment;
		}

		internal TextAlignment Alignment
		{
			get { return alignment; }
		}

		/// <summary>
		/// Takes a deleted series out of the entry; the series after it move one index down.
		/// </summary>
		internal void DeleteSeries(int seriesIndex)
		{
			int count = GetWord(0);
			System.Collections.Generic.List<int> series = new System.Collections.Generic.List<int>(count);
			for (int i = 0; i < count; i++)
			{
				int index = GetWord(2 + i * 2);
				if (index == seriesIndex) continue;
				// Example: entries 1, 3, 4 with series 3 deleted become 1, 3.
				series.Add(index > seriesIndex ? index - 1 : index);
			}
			// Rebuilt at the new size: the count word first, then one word for each series.
			fData = new byte[2 + series.Count * 2];
			SetWord(0, series.Count);
			for (int i = 0; i < series.Count; i++)
			{
				SetWord(2 + i * 2, series[i]);
			}
		}
	}
}
