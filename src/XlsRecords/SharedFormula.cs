using Support;

namespace XlsRecords
{
	/// <summary>
	/// The formula of the first cell of an xlsx shared formula group, which the other cells of the group take up.
	/// </summary>
	internal class SharedFormula
	{
		internal int Row;
		internal int Col;
		internal ParsedTokens Tokens;

		internal SharedFormula(int aRow, int aCol, ParsedTokens aTokens)
		{
			Row = aRow;
			Col = aCol;
			Tokens = aTokens;
		}
	}
}
