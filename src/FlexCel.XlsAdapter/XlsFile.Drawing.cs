/*
 * Returns the workbook's theme without cloning it, the default column width, and whether a row
 * holds no cells and no stored height.
 */
using FlexCel.Core;

namespace FlexCel.XlsAdapter
{
	public partial class XlsFile
	{
		private TTheme FTheme = new TTheme();

		public override TTheme GetThemeNoClone()
		{
			return FTheme;
		}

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
