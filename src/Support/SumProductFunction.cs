/*
 * Evaluates spreadsheet worksheet functions: a matrix product over two ranges or arrays,
 * trigonometric and hyperbolic math, text slicing, searching and formatting, conversion to
 * numbers, and date building and splitting. Each class plugs into a shared base class. Classes
 * built on DependentFunction pull their arguments from the parsed token stream, one EvaluateValue
 * or FormulaNode helper call per argument. Their optional trailing arguments are read before the
 * required ones, so tokens come off last argument first. The others override a Calc or
 * CalcArguments hook and leave argument coercion and array expansion to their base. Every failure
 * is returned as a TFlxFormulaErrorValue instead of being thrown.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using FlexCel.Core;

namespace Support;

/// <summary>
/// Multiplies two matrices: result[i, j] is the sum over k of left[i, k] * right[k, j], where left
/// is the second operand read from the tokens and right is the first. Each operand may be a cell
/// range or an in-memory array.
/// </summary>
internal sealed class SumProductFunction : DependentFunction
{
	/// <summary>
	/// Value of TFlxFormulaErrorValue that EvaluateReference reports when it produced an operand;
	/// anything else is returned to the caller as the error.
	/// </summary>
	private const TFlxFormulaErrorValue NoError = (TFlxFormulaErrorValue)255;

	internal SumProductFunction(FontIndex index, ParseContext parseContext)
		: base(2, index, parseContext)
	{
	}

	/// <summary>
	/// Each operand is reduced to a size, a top-left corner, a sheet and a workbook for ranges, or
	/// to an array. For example, a 2x3 second operand times a 3x4 first operand gives a 2x4 result,
	/// and each cell adds three products.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		global::CellReference firstStart = null;
		global::CellReference firstEnd = null;
		object[,] firstArray;
		TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cell, out firstStart, out firstEnd, out firstArray, TFlxFormulaErrorValue.ErrValue, true);
		if (error != NoError)
		{
			return error;
		}
		int firstRows = 0;
		int firstCols = 0;
		int firstRow = -1;
		int firstCol = -1;
		int firstSheet = -1;
		ExcelFile firstWorkbook = null;
		// A range must stay inside one workbook and one sheet, otherwise #REF. Abs and Min let the
		// corners come in either order, so B3:A1 is treated like A1:B3.
		if (firstStart != null)
		{
			if (firstStart.Workbook != firstEnd.Workbook || firstStart.Sheet != firstEnd.Sheet)
			{
				return TFlxFormulaErrorValue.ErrRef;
			}
			firstRows = Math.Abs(firstStart.Row - firstEnd.Row) + 1;
			firstCols = Math.Abs(firstStart.Col - firstEnd.Col) + 1;
			firstRow = Math.Min(firstStart.Row, firstEnd.Row);
			firstCol = Math.Min(firstStart.Col, firstEnd.Col);
			firstSheet = firstStart.Sheet;
			firstWorkbook = firstStart.Workbook;
		}
		// When an array is returned, its own dimensions replace any range sizes computed above.
		if (firstArray != null)
		{
			firstRows = firstArray.GetLength(0);
			firstCols = firstArray.GetLength(1);
		}
		global::CellReference secondStart = null;
		global::CellReference secondEnd = null;
		object[,] secondArray;
		error = FormulaNode.EvaluateReference(tokens, context, options, cell, out secondStart, out secondEnd, out secondArray, TFlxFormulaErrorValue.ErrValue, true);
		if (error != NoError)
		{
			return error;
		}
		int secondCols = 0;
		int secondRows = 0;
		int secondRow = -1;
		int secondCol = -1;
		int secondSheet = -1;
		ExcelFile secondWorkbook = null;
		if (secondStart != null)
		{
			if (secondStart.Workbook != secondEnd.Workbook || secondStart.Sheet != secondEnd.Sheet)
			{
				return TFlxFormulaErrorValue.ErrRef;
			}
			secondCols = Math.Abs(secondStart.Col - secondEnd.Col) + 1;
			secondRows = Math.Abs(secondStart.Row - secondEnd.Row) + 1;
			secondRow = Math.Min(secondStart.Row, secondEnd.Row);
			secondCol = Math.Min(secondStart.Col, secondEnd.Col);
			secondSheet = secondStart.Sheet;
			secondWorkbook = secondStart.Workbook;
		}
		if (secondArray != null)
		{
			secondRows = secondArray.GetLength(0);
			secondCols = secondArray.GetLength(1);
		}
		// The inner dimensions must match: columns of the left (second) operand equal rows of the
		// right (first) operand. If neither operand yields a range or array, every size stays 0,
		// so secondRows <= 0 produces #VALUE.
		if (secondCols != firstRows || secondRows <= 0 || firstCols <= 0)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		object[,] array = new object[secondRows, firstCols];
		for (int i = 0; i < secondRows; i++)
		{
			for (int j = 0; j < firstCols; j++)
			{
				object obj = MultiplyCell(i, j, secondCols, secondWorkbook, secondSheet, secondRow, secondCol, secondArray, firstWorkbook, firstSheet, firstRow, firstCol, firstArray, options, cell);
				// The first non-numeric cell result is an error code, and it aborts the whole
				// matrix instead of being stored in one cell.
				if (!(obj is double product))
				{
					return obj;
				}
				array[i, j] = product;
			}
		}
		// A 1x1 result is handed to UnwrapSingleCell, presumably so the caller can get a scalar
		// back.
		return FormulaNode.UnwrapSingleCell(array);
	}

	/// <summary>
	/// Computes one dot product over count terms, walking across a row of the left operand and down
	/// a column of the right one. A left cell is checked before its right partner is read. An error
	/// value is passed on unchanged, and any other non-double, such as text or a boolean, gives
	/// #VALUE.
	/// </summary>
	private static object MultiplyCell(int row, int col, int count, ExcelFile leftWorkbook, int leftSheet, int leftRow, int leftCol, object[,] leftArray, ExcelFile rightWorkbook, int rightSheet, int rightRow, int rightCol, object[,] rightArray, EvalOptions options, CellInfo cell)
	{
		double sum = 0.0;
		for (int i = 0; i < count; i++)
		{
			object leftValue = GetValue(leftWorkbook, leftSheet, leftRow, leftCol, leftArray, row, i, options, cell);
			if (leftValue is TFlxFormulaErrorValue)
			{
				return leftValue;
			}
			if (!(leftValue is double leftNumber))
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
			object rightValue = GetValue(rightWorkbook, rightSheet, rightRow, rightCol, rightArray, i, col, options, cell);
			if (rightValue is TFlxFormulaErrorValue)
			{
				return rightValue;
			}
			if (!(rightValue is double rightNumber))
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
			sum += leftNumber * rightNumber;
		}
		return sum;
	}

	/// <summary>
	/// Reads one operand cell at the given offsets. For ranges it evaluates the workbook cell at
	/// the top-left corner plus the offset; for arrays it indexes the array directly, so the
	/// offsets must already lie inside its bounds.
	/// </summary>
	private static object GetValue(ExcelFile workbook, int sheet, int row, int col, object[,] array, int rowOffset, int colOffset, EvalOptions options, CellInfo cell)
	{
		if (array == null)
		{
			return workbook.EvaluateCell(sheet, row + rowOffset, col + colOffset, options, cell);
		}
		return array[rowOffset, colOffset];
	}
}
internal sealed class RadiansFunction : SingleNumberFunction
{
	internal RadiansFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	/// <summary>
	/// Degrees to radians, for example 180 gives π and 90 gives about 1.5708.
	/// </summary>
	protected override object Calc(double value)
	{
		return value * Math.PI / 180.0;
	}
}
internal sealed class DegreesFunction : SingleNumberFunction
{
	internal DegreesFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	/// <summary>
	/// Radians to degrees, for example π gives 180.
	/// </summary>
	protected override object Calc(double value)
	{
		return value / Math.PI * 180.0;
	}
}
internal sealed class SinFunction : SingleNumberFunction
{
	internal SinFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Sin(value);
	}
}
internal sealed class CosFunction : SingleNumberFunction
{
	internal CosFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Cos(value);
	}
}
internal sealed class TanFunction : SingleNumberFunction
{
	internal TanFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Tan(value);
	}
}
internal sealed class AsinFunction : SingleNumberFunction
{
	internal AsinFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Math.Asin would return NaN outside [-1, 1], so those inputs are turned into #NUM first.
		if (Math.Abs(value) > 1.0)
		{
			return TFlxFormulaErrorValue.ErrNum;
		}
		return Math.Asin(value);
	}
}
internal sealed class AcosFunction : SingleNumberFunction
{
	internal AcosFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Same domain guard as the arcsine: |value| > 1 yields #NUM instead of NaN.
		if (Math.Abs(value) > 1.0)
		{
			return TFlxFormulaErrorValue.ErrNum;
		}
		return Math.Acos(value);
	}
}
internal sealed class AtanFunction : SingleNumberFunction
{
	internal AtanFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Atan(value);
	}
}
internal sealed class Atan2Function : MultiNumberFunction
{
	internal Atan2Function(FontIndex index, ParseContext parseContext)
		: base(2, index, parseContext)
	{
	}

	protected override object Calc(double[] values)
	{
		// With both inputs zero the angle is undefined, so #DIV/0 is returned. Otherwise values[0]
		// is passed as the y argument of Math.Atan2 and values[1] as x.
		if (values[0] == 0.0 && values[1] == 0.0)
		{
			return TFlxFormulaErrorValue.ErrDiv0;
		}
		return Math.Atan2(values[0], values[1]);
	}
}
internal sealed class SinhFunction : SingleNumberFunction
{
	internal SinhFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Sinh(value);
	}
}
internal sealed class CoshFunction : SingleNumberFunction
{
	internal CoshFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Cosh(value);
	}
}
internal sealed class TanhFunction : SingleNumberFunction
{
	internal TanhFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		return Math.Tanh(value);
	}
}
internal sealed class AsinhFunction : SingleNumberFunction
{
	internal AsinhFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Inverse hyperbolic sine via ln(x + sqrt(1 + x²)). For example 0 gives ln(1) = 0, and
		// negative inputs give the mirrored negative result.
		return Math.Log(value + Math.Sqrt(1.0 + value * value));
	}
}
internal sealed class AcoshFunction : SingleNumberFunction
{
	internal AcoshFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Inverse hyperbolic cosine via ln(x + sqrt(x + 1)·sqrt(x - 1)). For example 1 gives ln(1)
		// = 0. For values below 1, Math.Sqrt of a negative number yields NaN, and the NaN flows
		// into the result.
		return Math.Log(value + Math.Sqrt(value + 1.0) * Math.Sqrt(value - 1.0));
	}
}
internal sealed class AtanhFunction : SingleNumberFunction
{
	internal AtanhFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Inverse hyperbolic tangent as half the difference of two logs. For example 0.5 gives (ln
		// 1.5 − ln 0.5)/2 = ln 3 / 2 ≈ 0.549. At ±1 one log becomes infinite.
		return (Math.Log(1.0 + value) - Math.Log(1.0 - value)) / 2.0;
	}
}
internal sealed class MidFunction : DependentFunction
{
	public MidFunction(FontIndex index, ParseContext parseContext)
		: base(3, index, parseContext)
	{
	}

	/// <summary>
	/// The tokens come off as count, then start, then text, which is the reverse of their formula
	/// order. Any of the three may be an array. In that case ExpandArrays builds a common result
	/// grid, and only cells whose three reads all succeed are overwritten with the substring.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object[,] countArray = null;
		object[,] startArray = null;
		object[,] textArray = null;
		int count = 0;
		object error = FormulaNode.EvaluateNonNegativeInt(tokens, context, options, cell, ref count, out countArray);
		if (error != null)
		{
			return error;
		}
		int start = 0;
		error = FormulaNode.EvaluateNonNegativeInt(tokens, context, options, cell, ref start, out startArray);
		if (error != null)
		{
			return error;
		}
		string text = string.Empty;
		error = FormulaNode.EvaluateString(tokens, context, options, cell, ref text, out textArray);
		if (error != null)
		{
			return error;
		}
		if (countArray != null || textArray != null || startArray != null)
		{
			FormulaNode.ExpandArrays(ref countArray, ref textArray, ref startArray, count, text, start, out var results);
			for (int i = 0; i < results.GetLength(0); i++)
			{
				for (int j = 0; j < results.GetLength(1); j++)
				{
					if (FormulaNode.TryGetCellInt(ref results, ref countArray, i, j, out count) && FormulaNode.TryGetCellInt(ref results, ref startArray, i, j, out start) && FormulaNode.TryGetCellString(ref results, ref textArray, i, j, out text))
					{
						results[i, j] = Mid(text, start, count);
					}
				}
			}
			return FormulaNode.UnwrapSingleCell(results);
		}
		return Mid(text, start, count);
	}

	/// <summary>
	/// Extracts count characters starting at the 1-based position start. For example, "abcdef" with
	/// start 3 and count 2 gives "cd". With start 5 and count 10, count is clipped to 6 − 4 = 2,
	/// giving "ef". A start past the end gives an empty string, and a start below 1 gives #VALUE.
	/// </summary>
	private static object Mid(string text, int start, int count)
	{
		if (start < 1)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		if (start - 1 < 0 || start - 1 >= text.Length)
		{
			return string.Empty;
		}
		if (start - 1 + count > text.Length)
		{
			count = text.Length - (start - 1);
		}
		return text.Substring(start - 1, count);
	}
}
/// <summary>
/// Base for functions that take a text and a character count. values holds one slot per parameter,
/// text then count, seeded with an empty string and 1. The kinds array asks EvaluateElementwise to
/// coerce the slots to text and integer, and CalcArguments casts them back in that same order.
/// </summary>
internal abstract class TextSliceFunction : DependentFunction
{
	internal abstract object Calc(string text, int count);

	protected TextSliceFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object[] values = new object[2] { string.Empty, 1 };
		return EvaluateElementwise(tokens, context, options, cell, argumentCount, ref values, new ShapeKind[2] { ShapeKind.Text, ShapeKind.Integer }, false);
	}

	protected override object CalcArguments(EvalContext context, object[] values)
	{
		return Calc((string)values[0], (int)values[1]);
	}
}
internal sealed class LeftFunction : TextSliceFunction
{
	internal LeftFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// Keeps the first count characters. For example "abc" with 2 gives "ab", and a count at or
	/// beyond the length returns the whole text.
	/// </summary>
	internal override object Calc(string text, int count)
	{
		if (text.Length > count)
		{
			return text.Substring(0, count);
		}
		return text;
	}
}
internal sealed class RightFunction : TextSliceFunction
{
	internal RightFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// Keeps the last count characters. For example "abcde" with 2 takes Substring(3, 2) = "de". A
	/// count at or beyond the length returns the whole text.
	/// </summary>
	internal override object Calc(string text, int count)
	{
		if (text.Length > count)
		{
			return text.Substring(text.Length - count, count);
		}
		return text;
	}
}
internal sealed class LenFunction : TextFunction
{
	internal LenFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		// Returned as a double, so the length takes part in later arithmetic like any other
		// number.
		return (double)text.Length;
	}
}
internal sealed class LowerFunction : TextFunction
{
	internal LowerFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		return text.ToLower(CultureInfo.CurrentCulture);
	}
}
internal sealed class UpperFunction : TextFunction
{
	internal UpperFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		return text.ToUpper(CultureInfo.CurrentCulture);
	}
}
internal sealed class ProperFunction : TextFunction
{
	internal ProperFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	/// <summary>
	/// A character is lowercased when the character before it is a letter, and uppercased
	/// otherwise, so digits and punctuation start a new word. For example "hello world-x2y" becomes
	/// "Hello World-X2Y".
	/// </summary>
	protected override object Calc(string text)
	{
		char[] array = text.ToCharArray();
		for (int i = 0; i < array.Length; i++)
		{
			if (i > 0 && char.IsLetter(array[i - 1]))
			{
				array[i] = char.ToLower(array[i], CultureInfo.CurrentCulture);
			}
			else
			{
				array[i] = char.ToUpper(array[i], CultureInfo.CurrentCulture);
			}
		}
		return new string(array);
	}
}
internal sealed class TrimFunction : TextFunction
{
	internal TrimFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		// String.Trim removes only leading and trailing whitespace; runs of spaces inside the text
		// are left as they are.
		return text.Trim();
	}
}
internal sealed class CharFunction : SingleNumberFunction
{
	internal CharFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	/// <summary>
	/// The number is first converted to an integer and must then fit in one byte. That byte is
	/// mapped through Windows1252Codec, so results follow that code page and not Unicode code
	/// points.
	/// </summary>
	protected override object Calc(double value)
	{
		if (!FormulaNode.TryConvertToNonNegativeInt(value, out var code, out var error))
		{
			return error;
		}
		if (code < 0 || code > 255)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		return Windows1252Codec.FromCp1252((byte)code).ToString(CultureInfo.InvariantCulture);
	}
}
internal sealed class TextValueFunction : TextFunction
{
	internal TextValueFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		return text;
	}
}
internal sealed class CodeFunction : TextFunction
{
	internal CodeFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		if (text == null || text.Length <= 0)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		// Encodes the whole text with Encoding.GetEncoding(0) and returns only the first byte, so
		// a character that encodes to several bytes reports just its lead byte.
		return Encoding.GetEncoding(0).GetBytes(text)[0];
	}
}
internal sealed class ReplaceFunction : DependentFunction
{
	internal ReplaceFunction(FontIndex index, ParseContext parseContext)
		: base(4, index, parseContext)
	{
	}

	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		// Slots follow formula order: original text, 1-based start, length to remove, replacement.
		// They are seeded with defaults and coerced to the kinds listed below.
		object[] values = new object[4] { string.Empty, 0, 0, string.Empty };
		return EvaluateElementwise(tokens, context, options, cell, argumentCount, ref values, new ShapeKind[4]
		{
			ShapeKind.Text,
			ShapeKind.Integer,
			ShapeKind.Integer,
			ShapeKind.Text
		}, false);
	}

	protected override object CalcArguments(EvalContext context, object[] values)
	{
		string text = (string)values[0];
		int start = (int)values[1];
		int length = (int)values[2];
		string newText = (string)values[3];
		// Replaces length characters at the 1-based position start. For example "abcdef" with
		// start 2, length 3 and "X" keeps head "a" and tail "ef", giving "aXef". A start past the
		// end keeps all of the text as head and appends the replacement.
		if (start <= 0)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		string head = ((start - 1 < text.Length) ? text.Substring(0, start - 1) : text);
		string tail = ((start - 1 + length < text.Length) ? text.Substring(start - 1 + length) : string.Empty);
		return head + newText + tail;
	}
}
internal sealed class SubstituteFunction : DependentFunction
{
	internal SubstituteFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// The optional instance argument is present only when argumentCount exceeds 3, and it is read
	/// first, before the replacement, the searched-for text and the source text. It must be a
	/// positive integer.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		int instance = 0;
		if (argumentCount > 3)
		{
			object instanceValue = tokens.EvaluateValue(context, options, cell);
			if (instanceValue is TFlxFormulaErrorValue result)
			{
				return result;
			}
			if (!FormulaNode.TryConvertToNonNegativeInt(instanceValue, out instance, out var error))
			{
				return error;
			}
			if (instance <= 0)
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
		}
		object value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue result2)
		{
			return result2;
		}
		string newText = ValueConverter.ToString(value);
		value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue result3)
		{
			return result3;
		}
		string oldText = ValueConverter.ToString(value);
		value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue result4)
		{
			return result4;
		}
		string text = ValueConverter.ToString(value);
		// Without an instance, every occurrence is replaced. An empty search text would make
		// String.Replace throw, so the source is returned unchanged in that case.
		if (argumentCount <= 3)
		{
			return (oldText.Length == 0) ? text : text.Replace(oldText, newText);
		}
		if (oldText.Length == 0)
		{
			return text;
		}
		// Finds the n-th occurrence by restarting the search one character after the previous hit,
		// so overlapping matches count. For example "aaa" with "aa" and instance 2 matches at
		// indexes 0 and 1. For "a-b-c", "-", "+", 2 the loop stops at index 3 and the result is
		// "a-b+c". Fewer matches than instance leaves the text unchanged.
		int position = -1;
		for (int i = 0; i < instance; i++)
		{
			position = text.IndexOf(oldText, position + 1);
			if (position < 0)
			{
				return text;
			}
		}
		if (position >= 0)
		{
			return text.Substring(0, position) + newText + text.Substring(position + oldText.Length);
		}
		return text;
	}
}
internal sealed class FindFunction : DependentFunction
{
	internal FindFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// Reads the optional start position first, then the text to search in, then the text to find.
	/// With two arguments, start defaults to 1.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		int start;
		if (argumentCount > 2)
		{
			object startValue = tokens.EvaluateValue(context, options, cell);
			if (startValue is TFlxFormulaErrorValue result)
			{
				return result;
			}
			if (!FormulaNode.TryConvertToNonNegativeInt(startValue, out start, out var error))
			{
				return error;
			}
		}
		else
		{
			start = 1;
		}
		object withinValue = tokens.EvaluateValue(context, options, cell);
		if (withinValue is TFlxFormulaErrorValue result2)
		{
			return result2;
		}
		string within = ValueConverter.ToString(withinValue);
		object findValue = tokens.EvaluateValue(context, options, cell);
		if (findValue is TFlxFormulaErrorValue result3)
		{
			return result3;
		}
		string find = ValueConverter.ToString(findValue);
		// start may point one past the last character, matching an empty find at the end of the
		// text. Anything further out gives #VALUE.
		if (start - 1 < 0 || start - 1 > within.Length)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		// An empty search string is reported as found at start itself.
		if (find.Length == 0)
		{
			return start;
		}
		// Case-sensitive search from the 0-based index start − 1, returned as a 1-based position.
		// For example, finding "c" in "abcabc" from 4 searches from index 3, hits index 5, and
		// returns 6.
		int index = within.IndexOf(find, start - 1);
		if (index >= 0)
		{
			return index + 1;
		}
		return TFlxFormulaErrorValue.ErrValue;
	}
}
internal sealed class ConcatenateFunction : DependentFunction
{
	internal ConcatenateFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		// Every argument is declared as text and seeded with an empty string. EvaluateElementwise
		// fills the slots, and CalcArguments joins them in order.
		object[] values = new string[argumentCount];
		ShapeKind[] kinds = new ShapeKind[argumentCount];
		for (int i = 0; i < kinds.Length; i++)
		{
			kinds[i] = ShapeKind.Text;
			values[i] = string.Empty;
		}
		return EvaluateElementwise(tokens, context, options, cell, argumentCount, ref values, kinds, false);
	}

	protected override object CalcArguments(EvalContext context, object[] values)
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < values.Length; i++)
		{
			stringBuilder.Append(ValueConverter.ToString(values[i]));
		}
		return stringBuilder.ToString();
	}
}
internal sealed class ExactFunction : DependentFunction
{
	internal ExactFunction(FontIndex index, ParseContext parseContext)
		: base(2, index, parseContext)
	{
	}

	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object firstValue = tokens.EvaluateValue(context, options, cell);
		if (firstValue is TFlxFormulaErrorValue result)
		{
			return result;
		}
		object secondValue = tokens.EvaluateValue(context, options, cell);
		if (secondValue is TFlxFormulaErrorValue result2)
		{
			return result2;
		}
		string first = ValueConverter.ToString(firstValue);
		// A TRUE argument is replaced by the formula token text for TRUE so that it compares the
		// same way as that token. FALSE keeps whatever ValueConverter.ToString produced.
		if (firstValue is bool && (bool)firstValue)
		{
			first = TFormulaMessages.TokenString(TFormulaToken.fmTrue);
		}
		string second = ValueConverter.ToString(secondValue);
		if (secondValue is bool && (bool)secondValue)
		{
			second = TFormulaMessages.TokenString(TFormulaToken.fmTrue);
		}
		// Plain string equality is ordinal and case-sensitive, so "a" and "A" are not equal.
		return first == second;
	}
}
internal sealed class RepeatFunction : DependentFunction
{
	internal RepeatFunction(FontIndex index, ParseContext parseContext)
		: base(2, index, parseContext)
	{
	}

	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		// The repetition count is read before the text, and a negative count is rejected. A count
		// of 0 returns an empty string.
		object countValue = tokens.EvaluateValue(context, options, cell);
		if (countValue is TFlxFormulaErrorValue result)
		{
			return result;
		}
		if (!FormulaNode.TryConvertToNonNegativeInt(countValue, out var count, out var error))
		{
			return error;
		}
		if (count < 0)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		object textValue = tokens.EvaluateValue(context, options, cell);
		if (textValue is TFlxFormulaErrorValue result2)
		{
			return result2;
		}
		string text = ValueConverter.ToString(textValue);
		// The builder is sized up front for the full output, text length times count plus one.
		StringBuilder stringBuilder = new StringBuilder(text.Length * count + 1);
		for (int i = 0; i < count; i++)
		{
			stringBuilder.Append(text);
		}
		return stringBuilder.ToString();
	}
}
internal sealed class FixedFunction : DependentFunction
{
	internal FixedFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// Reads the optional no-commas flag first, then the optional decimals (default 2), then the
	/// number itself. The flag must convert to a boolean, otherwise #VALUE.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		bool noCommas = false;
		if (argumentCount > 2)
		{
			object noCommasValue = tokens.EvaluateValue(context, options, cell);
			if (noCommasValue is TFlxFormulaErrorValue result)
			{
				return result;
			}
			if (!FormulaNode.TryConvertToBoolean(noCommasValue, out noCommas))
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
		}
		int decimals = 2;
		if (argumentCount > 1)
		{
			object decimalsValue = tokens.EvaluateValue(context, options, cell);
			if (decimalsValue is TFlxFormulaErrorValue result2)
			{
				return result2;
			}
			if (!FormulaNode.TryConvertToInt(decimalsValue, out decimals, out var error))
			{
				return error;
			}
		}
		if (decimals > 127)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		object numberValue = tokens.EvaluateValue(context, options, cell);
		if (numberValue is TFlxFormulaErrorValue result3)
		{
			return result3;
		}
		if (!FormulaNode.TryParseDouble(numberValue, out var number))
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		// decimals controls rounding, including negative values, but the .NET format specifier
		// only gets a width clamped to 0..15. Any extra requested places are padded with zeros
		// afterwards. For example, decimals 18 formats with N15 and then appends "000".
		int digits = decimals;
		if (digits < 0)
		{
			digits = 0;
		}
		if (digits > 15)
		{
			digits = 15;
		}
		number = FormulaNode.RoundDecimal(number, decimals);
		// "N" inserts the current culture's group separators and "F" does not. For example,
		// 1234.567 with 2 decimals becomes "1,234.57" or "1234.57" under a culture that uses
		// commas for grouping.
		string format = (noCommas ? "F" : "N");
		string text = number.ToString(format + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
		if (decimals > digits)
		{
			text += new string('0', decimals - digits);
		}
		return text;
	}
}
internal sealed class DollarFunction : DependentFunction
{
	internal DollarFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// Same argument flow and digit clamping as the fixed-decimal formatter, but without the
	/// no-commas flag, and with the currency format "C".
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		int decimals = 2;
		if (argumentCount > 1)
		{
			object decimalsValue = tokens.EvaluateValue(context, options, cell);
			if (decimalsValue is TFlxFormulaErrorValue result)
			{
				return result;
			}
			if (!FormulaNode.TryConvertToInt(decimalsValue, out decimals, out var error))
			{
				return error;
			}
		}
		if (decimals > 127)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		object numberValue = tokens.EvaluateValue(context, options, cell);
		if (numberValue is TFlxFormulaErrorValue result2)
		{
			return result2;
		}
		if (!FormulaNode.TryParseDouble(numberValue, out var number))
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		int digits = decimals;
		if (digits < 0)
		{
			digits = 0;
		}
		if (digits > 15)
		{
			digits = 15;
		}
		number = FormulaNode.RoundDecimal(number, decimals);
		// The culture is cloned so the negative-currency pattern can be changed on a writable copy
		// without touching the thread's current culture. The pattern is only changed when
		// FlxConsts.ExcelVersion selects the 97-2003 format.
		CultureInfo cultureInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();
		if (FlxConsts.ExcelVersion == TExcelVersion.v97_2003)
		{
			cultureInfo.NumberFormat.CurrencyNegativePattern = 12;
		}
		string text = number.ToString("C" + digits.ToString(CultureInfo.InvariantCulture), cultureInfo);
		if (decimals > digits)
		{
			text += new string('0', decimals - digits);
		}
		return text;
	}
}
internal sealed class CleanFunction : TextFunction
{
	internal CleanFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	/// <summary>
	/// Drops every character below the space character, that is every control character from 0 to
	/// 31. The loop walks backwards so that a removal never shifts characters that have not been
	/// checked yet.
	/// </summary>
	protected override object Calc(string text)
	{
		StringBuilder stringBuilder = new StringBuilder(text);
		for (int i = text.Length - 1; i >= 0; i--)
		{
			if (stringBuilder[i] < ' ')
			{
				stringBuilder.Remove(i, 1);
			}
		}
		return stringBuilder.ToString();
	}
}
internal sealed class SearchFunction : DependentFunction
{
	internal SearchFunction(int argCount, FontIndex index, ParseContext parseContext)
		: base(argCount, index, parseContext)
	{
	}

	/// <summary>
	/// The search is made case-insensitive by uppercasing both strings with the current culture.
	/// Arguments come off in the order optional start, text to search in, text to find.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object[,] startArray = null;
		object[,] withinArray = null;
		object[,] findArray = null;
		int start = 0;
		object error;
		if (argumentCount > 2)
		{
			error = FormulaNode.EvaluateNonNegativeInt(tokens, context, options, cell, ref start, out startArray);
			if (error != null)
			{
				return error;
			}
		}
		else
		{
			start = 1;
		}
		string within = string.Empty;
		error = FormulaNode.EvaluateString(tokens, context, options, cell, ref within, out withinArray);
		if (error != null)
		{
			return error;
		}
		if (within != null)
		{
			within = within.ToUpper(CultureInfo.CurrentCulture);
		}
		string find = string.Empty;
		error = FormulaNode.EvaluateString(tokens, context, options, cell, ref find, out findArray);
		if (error != null)
		{
			return error;
		}
		if (find != null)
		{
			find = find.ToUpper(CultureInfo.CurrentCulture);
		}
		if (startArray != null || withinArray != null || findArray != null)
		{
			// For array arguments each cell is read and uppercased again, because the scalar
			// uppercasing above does not reach the array elements. A cell is overwritten only when
			// all three of its values can be read.
			FormulaNode.ExpandArrays(ref startArray, ref withinArray, ref findArray, start, within, find, out var results);
			for (int i = 0; i < results.GetLength(0); i++)
			{
				for (int j = 0; j < results.GetLength(1); j++)
				{
					if (FormulaNode.TryGetCellInt(ref results, ref startArray, i, j, out start) && FormulaNode.TryGetCellString(ref results, ref withinArray, i, j, out within))
					{
						within = within.ToUpper(CultureInfo.CurrentCulture);
						if (FormulaNode.TryGetCellString(ref results, ref findArray, i, j, out find))
						{
							find = find.ToUpper(CultureInfo.CurrentCulture);
							results[i, j] = Search(find, within, start);
						}
					}
				}
			}
			return FormulaNode.UnwrapSingleCell(results);
		}
		return Search(find, within, start);
	}

	/// <summary>
	/// Same bounds and empty-find rules as the case-sensitive finder, but the match is delegated to
	/// StringSearch.IndexOf and positions are returned as doubles. For example, finding "B" in
	/// "ABAB" from 3 gives 4.
	/// </summary>
	private static object Search(string find, string within, int start)
	{
		if (start - 1 < 0 || start - 1 > within.Length)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		if (find.Length == 0)
		{
			return (double)start;
		}
		int index = StringSearch.IndexOf(find, within, start - 1);
		if (index >= 0)
		{
			return (double)(index + 1);
		}
		return TFlxFormulaErrorValue.ErrValue;
	}
}
internal sealed class TextFormatFunction : DependentFunction
{
	internal TextFormatFunction(FontIndex index, ParseContext parseContext)
		: base(2, index, parseContext)
	{
	}

	/// <summary>
	/// Reads the format string first, then the value to format.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object formatValue = tokens.EvaluateValue(context, options, cell);
		if (formatValue is TFlxFormulaErrorValue result)
		{
			return result;
		}
		string format = ValueConverter.ToString(formatValue);
		object value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue result2)
		{
			return result2;
		}
		double number = 0.0;
		bool isNumber = false;
		// The value is converted to a number only when it parses as one and is a double, a string,
		// a TRichString or null. isNumber is assigned only when the parse succeeds, so a boolean
		// that parses still keeps its original value.
		if (FormulaNode.TryParseDouble(value, out number) && (isNumber = value is double || value is string || value is TRichString || value == null))
		{
			value = number;
		}
		// A numeric value with an empty format returns an empty string without going through the
		// formatter.
		if (isNumber && string.IsNullOrEmpty(format))
		{
			return "";
		}
		// FormatValue needs a color passed by reference. The color it writes back is ignored,
		// because only the text is returned.
		Color color = Color.Black;
		return TFlxNumberFormat.FormatValue(value, format, ref color, null).ToString();
	}
}
internal sealed class TextArgumentFunction : DependentFunction
{
	internal TextArgumentFunction(FontIndex index, ParseContext parseContext)
		: base(1, index, parseContext)
	{
	}

	/// <summary>
	/// Returns the argument only if ConvertToAllowedObject turns it into a string. Numbers,
	/// booleans and all other types become an empty string, while errors pass through.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue)
		{
			return value;
		}
		if (!(FormulaNode.ConvertToAllowedObject(value) is string text))
		{
			return string.Empty;
		}
		return text;
	}
}
internal sealed class NumberCoerceFunction : DependentFunction
{
	internal NumberCoerceFunction(FontIndex index, ParseContext parseContext)
		: base(1, index, parseContext)
	{
	}

	/// <summary>
	/// Coerces one value to a number: TRUE gives 1, FALSE gives 0, a date gives its serial number
	/// under the current 1900/1904 setting, and a double is returned unchanged. Text and anything
	/// else give 0. The boolean branch returns ints, not doubles.
	/// </summary>
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue)
		{
			return value;
		}
		value = FormulaNode.ConvertToAllowedObject(value);
		if (value is bool)
		{
			if ((bool)value)
			{
				return 1;
			}
			return 0;
		}
		if (value is DateTime)
		{
			return FlxDateTime.ToOADate((DateTime)value, FormulaNode.Date1904);
		}
		if (value is double)
		{
			return value;
		}
		return 0;
	}
}
internal sealed class ValueFunction : DependentFunction
{
	internal ValueFunction(FontIndex index, ParseContext parseContext)
		: base(1, index, parseContext)
	{
	}

	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
	{
		object value = tokens.EvaluateValue(context, options, cell);
		if (value is TFlxFormulaErrorValue result)
		{
			return result;
		}
		// Array-like input is converted element by element into a grid of the same shape, so a bad
		// element becomes an error in its own cell without failing the others.
		if (FormulaNode.TryCreateArrayLike(value, out var results, out var values))
		{
			for (int i = 0; i < results.GetLength(0); i++)
			{
				for (int j = 0; j < results.GetLength(1); j++)
				{
					results[i, j] = ToNumber(values[i, j]);
				}
			}
			return FormulaNode.UnwrapSingleCell(results);
		}
		return ToNumber(value);
	}

	/// <summary>
	/// Text is parsed as a number in the current culture first, and then as a date turned into a
	/// serial number. Empty text and booleans give #VALUE. Any other value must pass
	/// TryParseDouble.
	/// </summary>
	private static object ToNumber(object value)
	{
		if (value is string text)
		{
			if (text.Length == 0)
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
			double number = 0.0;
			if (RuntimeCompat.TryParseNumber(text, CultureInfo.CurrentCulture, out number))
			{
				return number;
			}
			if (RuntimeCompat.TryParseDate(text, out var date))
			{
				return FlxDateTime.ToOADate(date, FormulaNode.Date1904);
			}
			return TFlxFormulaErrorValue.ErrValue;
		}
		if (value is bool)
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		if (value is DateTime)
		{
			return FlxDateTime.ToOADate((DateTime)value, FormulaNode.Date1904);
		}
		double parsed = 0.0;
		if (FormulaNode.TryParseDouble(value, out parsed))
		{
			return parsed;
		}
		return TFlxFormulaErrorValue.ErrValue;
	}
}
internal sealed class DateFunction : MultiNumberFunction
{
	internal DateFunction(FontIndex index, ParseContext parseContext)
		: base(3, index, parseContext)
	{
	}

	/// <summary>
	/// values[0] is taken as the day, values[1] as the month and values[2] as the year. Any failed
	/// integer conversion gives #NUM, whatever error the conversion reported.
	/// </summary>
	protected override object Calc(double[] values)
	{
		if (!FormulaNode.TryConvertToInt(values[0], out var day, out var error))
		{
			return TFlxFormulaErrorValue.ErrNum;
		}
		if (!FormulaNode.TryConvertToInt(values[1], out var month, out error))
		{
			return TFlxFormulaErrorValue.ErrNum;
		}
		if (!FormulaNode.TryConvertToNonNegativeInt(values[2], out var year, out error))
		{
			return TFlxFormulaErrorValue.ErrNum;
		}
		// Years below 1900 are offset by 1900. For example 99 becomes 1999, and 1899 becomes 3799.
		if (year < 1900)
		{
			year += 1900;
		}
		if (year < DateTime.MinValue.Year || year > DateTime.MaxValue.Year)
		{
			return TFlxFormulaErrorValue.ErrNum;
		}
		// Starts from January 1 of the year and adds month − 1 months and then day − 1 days, so
		// out-of-range parts roll over. For example year 2020, month 14, day 0 gives February 1
		// 2021 minus one day, which is January 31 2021.
		return FlxDateTime.ToOADate(new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1), FormulaNode.Date1904);
	}
}
internal sealed class DateValueFunction : TextFunction
{
	internal DateValueFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(string text)
	{
		if (!RuntimeCompat.TryParseDate(text, out var date))
		{
			return TFlxFormulaErrorValue.ErrValue;
		}
		// Floor drops the time-of-day fraction, so "2021-01-31 18:00" yields the serial for
		// midnight of that day.
		return Math.Floor(FlxDateTime.ToOADate(date, FormulaNode.Date1904));
	}
}
internal sealed class DayFunction : SingleNumberFunction
{
	internal DayFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// The serial number is turned back into a date using the workbook's 1900/1904 base, and
		// only the day of the month is returned, as a double.
		return (double)FlxDateTime.FromOADate(value, FormulaNode.Date1904).Day;
	}
}
internal sealed class MonthFunction : SingleNumberFunction
{
	internal MonthFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Same conversion as the day extraction, returning the month from 1 to 12.
		return (double)FlxDateTime.FromOADate(value, FormulaNode.Date1904).Month;
	}
}
internal sealed class YearFunction : SingleNumberFunction
{
	internal YearFunction(FontIndex index, ParseContext parseContext)
		: base(index, parseContext)
	{
	}

	protected override object Calc(double value)
	{
		// Same conversion, returning the four-digit calendar year.
		return (double)FlxDateTime.FromOADate(value, FormulaNode.Date1904).Year;
	}
}
