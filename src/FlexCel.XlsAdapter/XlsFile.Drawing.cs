namespace FlexCel.XlsAdapter
{
	public partial class XlsFile
	{
		public override int GetDefaultColWidth()
		{
			return DefaultColWidth;
		}

		public override bool IsEmptyRow(int row)
		{
			return Row(FActiveSheet, row) == null && !Active.RowHeights.ContainsKey(row);
		}
	}
}
