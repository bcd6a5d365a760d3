namespace XlsRecords
{
	/// <summary>
	/// The columns of a row a conditional format applies to.
	/// </summary>
	internal struct RuleSpan
	{
		internal int FirstColumn;
		internal int LastColumn;
		internal ConditionalFormatGroup Format;

		internal RuleSpan(int firstColumn, int lastColumn, ConditionalFormatGroup format)
		{
			FirstColumn = firstColumn;
			LastColumn = lastColumn;
			Format = format;
		}
	}
}
