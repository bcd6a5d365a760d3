namespace FlexCel.Core
{
	/// <summary>
	/// Row heights and column widths of a sheet, to turn an anchor in cells into a size and back.
	/// </summary>
	public interface IRowColSize
	{
		int DefaultRowHeight { get; }
		int DefaultColWidth { get; }
		int GetRowHeight(int row, bool hiddenIsZero);
		int GetColWidth(int col, bool hiddenIsZero);
		bool IsEmptyRow(int row);
	}
}
