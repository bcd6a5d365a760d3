namespace XlsRecords
{
	/// <summary>
	/// A first and a last index, as the first and last sheet an external reference points to.
	/// </summary>
	internal struct IndexPair
	{
		internal int First;
		internal int Last;

		internal IndexPair(int aFirst, int aLast)
		{
			First = aFirst;
			Last = aLast;
		}
	}
}
