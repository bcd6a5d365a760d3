/*
 * Validates and converts row, column and XF indexes against limits of 65536 rows, 256 columns and
 * 4000 XF entries. When FlxConsts.KeepExcel97MaxRowsAndColumns is off, the counts 65535 and 255
 * widen to FlxConsts.Max_Rows and Max_Columns. In the same case, the coordinates 0xFFFFF and
 * 0x3FFF map down to 0xFFFF and 0xFF instead of failing the range check.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	internal static class IndexLimits
	{
		internal static int GetMaxRowIndex(int rowCount)
		{
			if (rowCount == 65535 && !FlxConsts.KeepExcel97MaxRowsAndColumns) return FlxConsts.Max_Rows;
			return rowCount;
		}

		internal static int GetMaxColIndex(int colCount)
		{
			if (colCount == 255 && !FlxConsts.KeepExcel97MaxRowsAndColumns) return FlxConsts.Max_Columns;
			return colCount;
		}

		internal static void ClampXfCount(
			ref int r)
		{
			if (r < 0) r = 0;
			if (r > 4000) r = 4000;
		}
		
		internal static void CheckRowIndex(int row)
		{
			if (row < 0 || row > 65535) ErrorHandler.ThrowException(XlsErr.ErrInvalidRow, row + 1, 65536);
		}

		internal static void CheckColIndex(int col)
		{
			if (col < 0 || col > 255) ErrorHandler.ThrowException(XlsErr.ErrInvalidCol, col + 1, 256);
		}

		internal static void CheckXfIndex(int index)
		{
			if (index < 0 || index > 4000) ErrorHandler.ThrowException(XlsErr.ErrTooManyXFDefs);
		}

		internal static int NormalizeRowIndex(int coord)
		{
			if (coord == 0xFFFFF && !FlxConsts.KeepExcel97MaxRowsAndColumns) return 0xFFFF;
			CheckRowIndex(coord);
			return coord;
		}

		internal static int NormalizeColIndex(int coord)
		{
			if (coord == 0x3FFF && !FlxConsts.KeepExcel97MaxRowsAndColumns) return 0xFF;
			CheckColIndex(coord);
			return coord;
		}

		/// <summary>
		/// Out-of-range values throw; others are cut to 16 bits, so -1 returns 65535.
		/// </summary>
		internal static int CheckWordRange(int val)
		{
			if (val >= System.Int16.MaxValue || val < System.Int16.MinValue)
				ErrorHandler.ThrowException(XlsErr.ErrInvalidRow, val, 65536);
			val = (ushort)val;
			return val;
		}

		/// <summary>
		/// Same as CheckWordRange but cut to 8 bits, so -1 returns 255.
		/// </summary>
		internal static int CheckByteRange(int val)
		{
			if (val >= System.SByte.MaxValue || val < System.SByte.MinValue)
				ErrorHandler.ThrowException(XlsErr.ErrInvalidCol, val, 256);
			val = (byte)val;
			return val;
		}
	}
}
