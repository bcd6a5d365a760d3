using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The ranges a formula cell of an xlsx sheet can carry: the array formula range (First) or the data table range (Second).
	/// </summary>
	internal struct CellRangePair
	{
		internal TXlsCellRange First;
		internal TXlsCellRange Second;
	}
}
