/*
 * Holds a plain text cell kept as a .NET string that can be read but not exported as XML; asking
 * for XML raises an internal error.
 */
using FlexCel.Core;

namespace XlsRecords
{
	internal class StringCell : CellRecord
	{
		private string text;

		internal StringCell(string aText, int col, int xf)
			: base(516, col, xf)
		{
			text = aText;
		}

		internal override object GetValue(ISheetAccess sheet)
		{
			return text;
		}

		internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool isSparse)
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
		}
	}
}
