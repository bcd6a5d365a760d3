using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// Used to sort the list of shapes by Row. 
	/// </summary>
	internal class RowComparer : IComparer<EscherReader>
	{
		/// <summary>
		/// Only Row is compared, so shapes on the same row compare as equal.
		/// </summary>
		public int Compare(EscherReader x, EscherReader y)
		{
			return x.Row.CompareTo(y.Row);
		}

	}

}
