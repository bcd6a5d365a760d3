namespace FlexCel.Core
{
	public abstract partial class ExcelFile
	{
		/// <summary>
		/// The format the conditional formats of the cell turn format into, or null when none applies. A workbook that
		/// keeps no conditional formats has none that apply.
		/// </summary>
		internal virtual TFlxFormat ConditionallyModifyFormat(TFlxFormat format, int row, int col)
		{
			return null;
		}
	}
}
