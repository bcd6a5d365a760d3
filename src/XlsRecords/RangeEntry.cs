namespace XlsRecords
{
	/// <summary>
	/// An entry of a series group: its kind (byte 0) and the indexes of the series it holds (count at 1, then one word each).
	/// </summary>
	internal class RangeEntry : BiffRecord2
	{
		private const int SeriesListRecordId = 0x1016;

		internal RangeEntry(TextAlignment alignment) : base(SeriesListRecordId, new byte[3])
		{
			Data[0] = (byte)alignment;
		}

		internal TextAlignment Alignment
		{
			get { return (TextAlignment)Data[0]; }
		}

		/// <summary>
		/// Takes a deleted series out of the entry; the series after it move one index down.
		/// </summary>
		internal void DeleteSeries(int seriesIndex)
		{
			int count = GetWord(1);
			System.Collections.Generic.List<int> series = new System.Collections.Generic.List<int>(count);
			for (int i = 0; i < count; i++)
			{
				int index = GetWord(3 + i * 2);
				if (index == seriesIndex) continue;
				series.Add(index > seriesIndex ? index - 1 : index);
			}
			if (series.Count == count) return;
			byte[] newData = new byte[3 + series.Count * 2];
			newData[0] = Data[0];
			enc = newData;
			SetWord(1, series.Count);
			for (int i = 0; i < series.Count; i++)
			{
				SetWord(3 + i * 2, series[i]);
			}
		}
	}
}
