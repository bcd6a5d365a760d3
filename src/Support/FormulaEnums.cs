using System;

namespace Support
{
	/// <summary>
	/// Operators of a formula, as the parser pushes them. Each has the value of its BIFF8 token (ptgAdd...).
	/// </summary>
	internal enum TOperator
	{
		Nop = 0,
		Neg = 0x13,
		UPlus = 0x12,
		Percent = 0x14,
		Power = 0x07,
		Mul = 0x05,
		Div = 0x06,
		Add = 0x03,
		Sub = 0x04,
		Concat = 0x08,
		LT = 0x09,
		LE = 0x0A,
		EQ = 0x0B,
		GE = 0x0C,
		GT = 0x0D,
		NE = 0x0E
	}

	/// <summary>
	/// File formats and modes used when references are built, moved or wrapped.
	/// </summary>
	internal enum ProtectionKind
	{
		None,
		Default,
		Biff7,
		Xls,
		Xlsx,
		Excel2007,
		Wrap,
		Cell,
		RelativeReference,
		Shared
	}

	/// <summary>
	/// Where whitespace stands in a formula (the kind of a ptgAttrSpace).
	/// </summary>
	internal enum CellAlignmentKind
	{
		SpaceBeforeExpression = 0,
		NewLineBeforeExpression = 1,
		SpaceBeforeOpenParen = 2,
		NewLineBeforeOpenParen = 3,
		SpaceBeforeCloseParen = 4,
		NewLineBeforeCloseParen = 5
	}

	/// <summary>
	/// Comparison of a criteria ("&lt;5", "=a", ...).
	/// </summary>
	internal enum DataKind
	{
		Equal,
		Distinct,
		LessThan,
		LessOrEqual,
		GreaterThan,
		GreaterOrEqual
	}

	/// <summary>
	/// Where a user defined function is defined.
	/// </summary>
	internal enum TUserDefinedFunctionLocation
	{
		Internal,
		External
	}

	/// <summary>
	/// A rectangle of cells: Left/Right are the first and last rows, Top/Bottom the first and last columns.
	/// </summary>
	internal struct CellBounds
	{
		internal int Left;
		internal int Right;
		internal int Top;
		internal int Bottom;
	}
}

namespace Support
{
	/// <summary>
	/// Which cash flows a net present value adds up.
	/// </summary>
	internal enum SortOrder
	{
		Npv,
		NpvNoZeros,
		NpvNoPositiveNumbers
	}
}

namespace Support
{
	/// <summary>
	/// What a function argument must be converted to before the function is computed. Number and Value (ADDRESS, CHOOSE) are whole numbers too.
	/// </summary>
	internal enum ShapeKind
	{
		Any,
		Value,
		Number,
		Integer,
		Boolean,
		Text,
		String
	}
}

namespace Support
{
	/// <summary>
	/// How the size of an anchored object is kept: absolute position and size, or as Excel 2007 objects do.
	/// </summary>
	internal enum FormulaKind
	{
		AbsoluteXY,
		Object2007
	}
}
