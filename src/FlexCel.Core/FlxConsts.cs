using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Limits and constants of the Excel file formats.
	/// </summary>
	public static class FlxConsts
	{
		/// <summary>
		/// The Excel version whose limits apply (rows, columns).
		/// </summary>
		public static TExcelVersion ExcelVersion = TExcelVersion.v2007;
		public static TExcelVersion CurrentExcelVersion { get { return ExcelVersion; } }
		public static TExcelVersion ActiveExcelVersion { get { return ExcelVersion; } }

		/// <summary>
		/// When true, whole rows/columns of Excel 97 (65535 / 255) are kept as they are instead of growing to the current limits.
		/// </summary>
		public static bool KeepExcel97MaxRowsAndColumns = false;

		/// <summary>
		/// These are the last indexes, 0 based. The counts are one more: 65536 rows and 256
		/// columns, or 1048576 rows and 16384 columns.
		/// </summary>
		public const int Max_Rows97_2003 = 65535;
		public const int Max_Columns97_2003 = 255;
		public const int Max_Rows2007 = 1048575;
		public const int Max_Columns2007 = 16383;

		/// <summary>Last row (0 based) of a sheet.</summary>
		public static int Max_Rows { get { return ExcelVersion == TExcelVersion.v97_2003 ? Max_Rows97_2003 : Max_Rows2007; } }
		/// <summary>Last column (0 based) of a sheet.</summary>
		public static int Max_Columns { get { return ExcelVersion == TExcelVersion.v97_2003 ? Max_Columns97_2003 : Max_Columns2007; } }
		/// <summary>
		/// The last column needs 2 letters in 97-2003 ("IV" = 9*26+22 = 256) and 3 in 2007 ("XFD" =
		/// 24*676+6*26+4 = 16384).
		/// </summary>
		public static int Max_LettersInColumnName { get { return ExcelVersion == TExcelVersion.v97_2003 ? 2 : 3; } }

		public const int Max_FormulaLen97_2003 = 1024;
		public const int Max_FormulaLen2007 = 8192;
		public static int Max_FormulaLen { get { return ExcelVersion == TExcelVersion.v97_2003 ? Max_FormulaLen97_2003 : Max_FormulaLen2007; } }
		public const int Max_FormulaStringConstant = 255;
		public const int Max_CommentAuthor = 54;

		/// <summary>Row heights are stored in 1/20 of a point.</summary>
		public const int RowMult = 20;
		public const float ImageResolution = 96f;
	}
}
