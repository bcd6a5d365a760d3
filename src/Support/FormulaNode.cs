using System;
using System.Globalization;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Base of every token of a parsed formula. Tokens are stored in reverse polish notation and evaluated from the end:
	/// each token takes its arguments from the tokens before it.
	/// </summary>
	internal abstract class FormulaNode
	{
		/// <summary>
		/// Returned by the EvaluateReference methods when there was no error.
		/// </summary>
		protected const TFlxFormulaErrorValue NoError = (TFlxFormulaErrorValue)255;

		internal int argumentCount;
		internal int ArgumentCount { get { return argumentCount; } }

		protected FormulaNode(int numArgs)
		{
			argumentCount = numArgs;
		}

		#region Token
		internal abstract FontIndex GetTokenType();

		internal virtual FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options)
		{
			return this;
		}

		internal virtual FormulaNode Clone()
		{
			return (FormulaNode)MemberwiseClone();
		}

		internal virtual bool IsEquivalentTo(FormulaNode other)
		{
			return other != null && other.GetType() == GetType() && other.argumentCount == argumentCount;
		}

		internal virtual int GetIndex()
		{
			return 0;
		}

		internal virtual void SetIndex(int value)
		{
		}

		/// <summary>
		/// Returns the value class of a token (ptgRefV, ptgAreaV...) whatever its class is.
		/// </summary>
		internal static FontIndex ToValueClass(FontIndex token)
		{
			int t = (int)token;
			if ((t & 0x60) == 0) return token;
			return (FontIndex)((t & ~0x60) | 0x20);
		}

		/// <summary>
		/// The token whatever its class (ptgRef for ptgRefV and ptgRefA).
		/// </summary>
		internal FontIndex GetTokenClass()
		{
			return ToValueClass(GetTokenType());
		}
		#endregion

		#region Evaluation
		internal abstract object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell);

		/// <summary>
		/// Evaluates the token as a reference: returns a CellReference, two of them (a range) or an AreaCollection when it is one.
		/// </summary>
		internal virtual object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
		{
			return Evaluate(tokens, context, ArgumentKinds.DefaultExpression, options, cell);
		}

		/// <summary>
		/// Computes the function for one set of argument values, already converted to the kinds the function asked for.
		/// </summary>
		protected virtual object CalcArguments(EvalContext context, object[] values)
		{
			return TFlxFormulaErrorValue.ErrNA;
		}

		/// <summary>
		/// Skips this token and its arguments without evaluating them.
		/// </summary>
		internal virtual void DiscardArguments(ParsedTokens tokens)
		{
			for (int i = 0; i < argumentCount; i++)
			{
				tokens.MovePrevious().DiscardArguments(tokens);
			}
		}

		/// <summary>
		/// Evaluates the arguments (the last one first), converts each to the kind in kinds and calls CalcArguments.
		/// When some argument is an array, the function is computed for each element and the result is an array.
		/// values holds the defaults of the missing arguments.
		/// </summary>
		protected object EvaluateElementwise(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, int argCount, ref object[] values, ShapeKind[] kinds, bool lazyErrors)
		{
			object[][,] arrays = new object[values.Length][,];
			bool hasArrays = false;
			for (int i = argCount - 1; i >= 0; i--)
			{
				object value = tokens.EvaluateValue(context, options, cell);
				if (i >= values.Length) continue;
				object[,] array = value as object[,];
				if (array != null)
				{
					arrays[i] = array;
					hasArrays = true;
					continue;
				}
				if (value is MissingArgument) continue;
				object converted = ConvertArgument(value, kinds[i]);
				if (converted is TFlxFormulaErrorValue && !(lazyErrors && kinds[i] == ShapeKind.Any))
				{
					if (!lazyErrors || i == 0) return converted;
				}
				values[i] = converted;
			}

			if (!hasArrays) return CalcArguments(context, values);

			int rows = 1;
			int cols = 1;
			for (int i = 0; i < arrays.Length; i++)
			{
				if (arrays[i] == null) continue;
				rows = Math.Max(rows, arrays[i].GetLength(0));
				cols = Math.Max(cols, arrays[i].GetLength(1));
			}

			object[,] results = new object[rows, cols];
			object[] cellValues = new object[values.Length];
			for (int r = 0; r < rows; r++)
			{
				for (int c = 0; c < cols; c++)
				{
					object error = null;
					for (int i = 0; i < values.Length; i++)
					{
						if (arrays[i] == null)
						{
							cellValues[i] = values[i];
							continue;
						}
						object v;
						if (!TryGetElement(arrays[i], r, c, out v))
						{
							error = TFlxFormulaErrorValue.ErrNA;
							break;
						}
						v = ConvertArgument(v, kinds[i]);
						if (v is TFlxFormulaErrorValue && kinds[i] != ShapeKind.Any)
						{
							error = v;
							break;
						}
						cellValues[i] = v;
					}
					results[r, c] = error != null ? error : CalcArguments(context, cellValues);
				}
			}
			return UnwrapSingleCell(results);
		}

		private static object ConvertArgument(object value, ShapeKind kind)
		{
			value = ConvertToAllowedObject(value);
			switch (kind)
			{
				case ShapeKind.Number:
				case ShapeKind.Integer:
				case ShapeKind.Value:
					{
						int i;
						TFlxFormulaErrorValue err;
						if (!TryConvertToInt(value, out i, out err)) return err;
						return i;
					}
				case ShapeKind.Boolean:
					{
						if (value is TFlxFormulaErrorValue) return value;
						bool b;
						if (!TryConvertToBoolean(value, out b)) return TFlxFormulaErrorValue.ErrValue;
						return b;
					}
				case ShapeKind.Text:
				case ShapeKind.String:
					if (value is TFlxFormulaErrorValue) return value;
					return ValueConverter.ToString(value);
				default:
					return value;
			}
		}

		internal static object EvaluateDouble(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, ref double value, out object[,] array)
		{
			array = null;
			object v = tokens.EvaluateValue(context, options, cell);
			if (v is TFlxFormulaErrorValue) return v;
			array = v as object[,];
			if (array != null) return null;
			if (v is MissingArgument) return null;
			if (!TryConvertToDouble(v, out value)) return TFlxFormulaErrorValue.ErrValue;
			return null;
		}

		internal static object EvaluateString(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, ref string value, out object[,] array)
		{
			array = null;
			object v = tokens.EvaluateValue(context, options, cell);
			if (v is TFlxFormulaErrorValue) return v;
			array = v as object[,];
			if (array != null) return null;
			if (v is MissingArgument) return null;
			value = ValueConverter.ToString(ConvertToAllowedObject(v));
			return null;
		}

		internal static object EvaluateNonNegativeInt(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, ref int value, out object[,] array)
		{
			array = null;
			object v = tokens.EvaluateValue(context, options, cell);
			if (v is TFlxFormulaErrorValue) return v;
			array = v as object[,];
			if (array != null) return null;
			if (v is MissingArgument) return null;
			TFlxFormulaErrorValue err;
			if (!TryConvertToNonNegativeInt(v, out value, out err)) return err;
			return null;
		}
		#endregion

		#region References
		/// <summary>
		/// Evaluates the next argument as a reference. Returns NoError when it worked; the areas are in areas, or the values
		/// in array when the argument was an array and arrays are allowed.
		/// </summary>
		internal static TFlxFormulaErrorValue EvaluateReference(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, out AreaCollection areas, out object[,] array, TFlxFormulaErrorValue notARefError, bool allowArrays)
		{
			areas = null;
			array = null;
			object reference = tokens.EvaluateTop(context, options, cell);
			if (reference is TFlxFormulaErrorValue) return (TFlxFormulaErrorValue)reference;

			AreaCollection list = reference as AreaCollection;
			if (list != null)
			{
				areas = list;
				return NoError;
			}

			global::CellReference[] range = reference as global::CellReference[];
			if (range != null)
			{
				areas = new AreaCollection();
				areas.Add(range);
				return NoError;
			}

			global::CellReference single = reference as global::CellReference;
			if (single != null)
			{
				areas = new AreaCollection();
				areas.Add(new global::CellReference[] { single, single });
				return NoError;
			}

			if (allowArrays)
			{
				array = reference as object[,];
				if (array == null) array = new object[,] { { ConvertToAllowedObject(reference) } };
				return NoError;
			}
			return notARefError;
		}

		internal static TFlxFormulaErrorValue EvaluateReference(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, out AreaCollection areas, out object[,] array, bool allowArrays)
		{
			return EvaluateReference(tokens, context, options, cell, out areas, out array, TFlxFormulaErrorValue.ErrValue, allowArrays);
		}

		/// <summary>
		/// Evaluates the next argument as a single range (first and last corner).
		/// </summary>
		internal static TFlxFormulaErrorValue EvaluateReference(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, out global::CellReference first, out global::CellReference last, out object[,] array, TFlxFormulaErrorValue notARefError, bool allowArrays)
		{
			first = null;
			last = null;
			AreaCollection areas;
			TFlxFormulaErrorValue err = EvaluateReference(tokens, context, options, cell, out areas, out array, notARefError, allowArrays);
			if (err != NoError) return err;
			if (array != null) return NoError;
			if (areas.Count != 1) return notARefError;
			first = areas[0][0];
			last = areas[0][1];
			return NoError;
		}

		internal static TFlxFormulaErrorValue EvaluateReference(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, out global::CellReference first, out global::CellReference last, out object[,] array, bool allowArrays)
		{
			return EvaluateReference(tokens, context, options, cell, out first, out last, out array, TFlxFormulaErrorValue.ErrValue, allowArrays);
		}

		/// <summary>
		/// Splits an evaluated reference into its first and last corners.
		/// </summary>
		internal static TFlxFormulaErrorValue ExtractReferencePair(object reference, out global::CellReference first, out global::CellReference last, TFlxFormulaErrorValue notARefError)
		{
			first = null;
			last = null;
			if (reference is TFlxFormulaErrorValue) return (TFlxFormulaErrorValue)reference;
			global::CellReference single = reference as global::CellReference;
			if (single != null)
			{
				first = single;
				last = single;
				return NoError;
			}
			global::CellReference[] range = reference as global::CellReference[];
			if (range == null)
			{
				AreaCollection areas = reference as AreaCollection;
				if (areas == null || areas.Count != 1) return notARefError;
				range = areas[0];
			}
			first = range[0];
			last = range[1];
			return NoError;
		}

		/// <summary>
		/// Orders the corners of a range so the first ones are the smallest.
		/// </summary>
		internal static void NormalizeRanges(ref int sheet1, ref int sheet2, ref int row1, ref int col1, ref int row2, ref int col2)
		{
			if (sheet1 > sheet2) { int t = sheet1; sheet1 = sheet2; sheet2 = t; }
			if (row1 > row2) { int t = row1; row1 = row2; row2 = t; }
			if (col1 > col2) { int t = col1; col1 = col2; col2 = t; }
		}
		#endregion

		#region Conversions
		/// <summary>
		/// True when dates are counted from 1904. The formulas are evaluated in the 1900 system unless the workbook says otherwise.
		/// </summary>
		internal static bool Date1904 { get { return false; } }

		/// <summary>
		/// Converts a cell value to what a formula works with: numbers to double, dates to their serial number, rich text to string.
		/// </summary>
		internal static object ConvertToAllowedObject(object value)
		{
			return ConvertToAllowedObject(value, Date1904);
		}

		internal static object ConvertToAllowedObject(object value, bool dates1904)
		{
			if (value == null || value is double || value is string || value is bool || value is TFlxFormulaErrorValue) return value;
			if (value is DateTime) return FlxDateTime.ToOADate((DateTime)value, dates1904);
			if (value is TimeSpan) return ((TimeSpan)value).TotalDays;
			if (value is int || value is long || value is short || value is byte || value is float || value is decimal || value is uint || value is ulong || value is ushort || value is sbyte)
				return Convert.ToDouble(value, CultureInfo.InvariantCulture);
			if (value is object[,] || value is AggregateAccumulator || value is MissingArgument || value is global::CellReference || value is global::CellReference[] || value is AreaCollection) return value;
			return value.ToString();
		}

		/// <summary>
		/// Converts a value to double the way Excel does for function arguments: booleans are 1 or 0, empty is 0, text must be a number.
		/// </summary>
		internal static bool TryConvertToDouble(object value, out double result)
		{
			result = 0;
			value = ConvertToAllowedObject(value);
			if (value == null || value is MissingArgument) return true;
			if (value is double) { result = (double)value; return true; }
			if (value is bool) { result = (bool)value ? 1 : 0; return true; }
			string s = value as string;
			if (s != null) return TryParseDouble(s, out result);
			return false;
		}

		/// <summary>
		/// Like TryConvertToDouble, but text is read as a number or a date in the current culture.
		/// </summary>
		internal static bool TryParseDouble(object value, out double result)
		{
			result = 0;
			value = ConvertToAllowedObject(value);
			string s = value as string;
			if (s == null) return TryConvertToDouble(value, out result);
			s = s.Trim();
			if (s.Length == 0) return false;
			if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out result)) return true;
			if (s.EndsWith("%") && double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Any, CultureInfo.CurrentCulture, out result))
			{
				result /= 100;
				return true;
			}
			DateTime dt;
			if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
			{
				result = FlxDateTime.ToOADate(dt, Date1904);
				return true;
			}
			return false;
		}

		internal static bool TryConvertToInt(object value, out int result, out TFlxFormulaErrorValue error)
		{
			result = 0;
			error = TFlxFormulaErrorValue.ErrValue;
			if (value is TFlxFormulaErrorValue) { error = (TFlxFormulaErrorValue)value; return false; }
			double d;
			if (!TryConvertToDouble(value, out d)) return false;
			d = Math.Floor(d);
			if (d > int.MaxValue || d < int.MinValue)
			{
				error = TFlxFormulaErrorValue.ErrNum;
				return false;
			}
			result = (int)d;
			return true;
		}

		internal static bool TryConvertToNonNegativeInt(object value, out int result, out TFlxFormulaErrorValue error)
		{
			if (!TryConvertToInt(value, out result, out error)) return false;
			if (result < 0)
			{
				error = TFlxFormulaErrorValue.ErrValue;
				return false;
			}
			return true;
		}

		internal static bool TryConvertToBoolean(object value, out bool result)
		{
			result = false;
			value = ConvertToAllowedObject(value);
			if (value == null || value is MissingArgument) return true;
			if (value is bool) { result = (bool)value; return true; }
			if (value is double) { result = (double)value != 0; return true; }
			string s = value as string;
			if (s != null)
			{
				if (String.Equals(s, TFormulaMessages.TokenString(TFormulaToken.fmTrue), StringComparison.InvariantCultureIgnoreCase)) { result = true; return true; }
				if (String.Equals(s, TFormulaMessages.TokenString(TFormulaToken.fmFalse), StringComparison.InvariantCultureIgnoreCase)) { result = false; return true; }
			}
			return false;
		}

		/// <summary>
		/// Replaces a missing argument by null, and a 1x1 array by its value.
		/// </summary>
		internal static object NormalizeValue(object value)
		{
			if (value is MissingArgument) return null;
			object[,] array = value as object[,];
			if (array != null && array.GetLength(0) == 1 && array.GetLength(1) == 1) return array[0, 0];
			return value;
		}

		/// <summary>
		/// Rounds half away from zero on the decimal digits, as Excel does (ROUND(2.675, 2) is 2.68).
		/// </summary>
		internal static double RoundDecimal(double number, double decimals)
		{
			int digits = (int)Math.Truncate(decimals);
			if (digits > 15) return number;
			if (Math.Abs(number) < 1E15)
			{
				decimal power = PowerOfTen(-digits);
				if (digits >= 0) return (double)Math.Round((decimal)number, digits, MidpointRounding.AwayFromZero);
				if (power != 0) return (double)(Math.Round((decimal)number / power, MidpointRounding.AwayFromZero) * power);
				return 0;
			}
			double p = Math.Pow(10, digits);
			return Math.Round(number * p, MidpointRounding.AwayFromZero) / p;
		}

		/// <summary>
		/// 10 to the (truncated) exponent as a decimal; 0 when it doesn't fit.
		/// </summary>
		internal static decimal PowerOfTen(double exponent)
		{
			int n = (int)Math.Truncate(exponent);
			if (n > 28 || n < -28) return 0;
			decimal result = 1;
			for (int i = 0; i < Math.Abs(n); i++) result *= 10;
			return n >= 0 ? result : 1 / result;
		}
		#endregion

		#region Comparisons
		private static int TypeOrder(object value)
		{
			if (value is double) return 0;
			if (value is string) return 1;
			if (value is bool) return 2;
			return 3;
		}

		/// <summary>
		/// Compares two values as Excel does: numbers before text before booleans, text case insensitive.
		/// Returns an int (-1, 0, 1) or an error.
		/// </summary>
		internal static object CompareValues(object left, object right)
		{
			return CompareValuesOptionalCase(left, right, false);
		}

		internal static object CompareValuesOptionalCase(object left, object right, bool caseSensitive)
		{
			left = ConvertToAllowedObject(left);
			right = ConvertToAllowedObject(right);
			if (left is TFlxFormulaErrorValue) return left;
			if (right is TFlxFormulaErrorValue) return right;
			if (left is MissingArgument) left = null;
			if (right is MissingArgument) right = null;

			if (left == null && right == null) return 0;
			if (left == null) left = EmptyLike(right);
			if (right == null) right = EmptyLike(left);

			int lt = TypeOrder(left);
			int rt = TypeOrder(right);
			if (lt != rt) return lt < rt ? -1 : 1;

			if (left is double) return Math.Sign(((double)left).CompareTo((double)right));
			if (left is bool) return ((bool)left).CompareTo((bool)right);
			string ls = left as string;
			string rs = right as string;
			if (ls != null && rs != null)
			{
				if (caseSensitive) return Math.Sign(String.CompareOrdinal(ls, rs));
				return Math.Sign(String.Compare(ls, rs, StringComparison.CurrentCultureIgnoreCase));
			}
			return TFlxFormulaErrorValue.ErrValue;
		}

		private static object EmptyLike(object other)
		{
			if (other is string) return String.Empty;
			if (other is bool) return false;
			return 0.0;
		}

		internal static bool AreSameType(object left, object right)
		{
			left = ConvertToAllowedObject(left);
			right = ConvertToAllowedObject(right);
			if (left == null || right == null) return false;
			return TypeOrder(left) == TypeOrder(right);
		}
		#endregion

		#region Arrays
		/// <summary>
		/// Returns the value when the array has only one cell, the array otherwise.
		/// </summary>
		internal static object UnwrapSingleCell(object[,] values)
		{
			if (values != null && values.GetLength(0) == 1 && values.GetLength(1) == 1) return values[0, 0];
			return values;
		}

		/// <summary>
		/// Reads element r, c. A single row or column is repeated to fill the other dimension, as Excel does.
		/// </summary>
		private static bool TryGetElement(object[,] array, int r, int c, out object value)
		{
			value = null;
			int rows = array.GetLength(0);
			int cols = array.GetLength(1);
			if (rows == 1) r = 0;
			if (cols == 1) c = 0;
			if (r >= rows || c >= cols) return false;
			value = array[r, c];
			return true;
		}

		internal static object GetCellValue(object[,] array, int r, int c)
		{
			object value;
			if (!TryGetElement(array, r, c, out value)) return TFlxFormulaErrorValue.ErrNA;
			return value;
		}

		internal static bool TryGetCellDouble(ref object[,] results, ref object[,] source, int r, int c, out double value)
		{
			value = 0;
			object v;
			if (!TryGetElement(source, r, c, out v)) { results[r, c] = TFlxFormulaErrorValue.ErrNA; return false; }
			v = ConvertToAllowedObject(v);
			if (v is TFlxFormulaErrorValue) { results[r, c] = v; return false; }
			if (!TryConvertToDouble(v, out value)) { results[r, c] = TFlxFormulaErrorValue.ErrValue; return false; }
			return true;
		}

		internal static bool TryGetCellInt(ref object[,] results, ref object[,] source, int r, int c, out int value)
		{
			value = 0;
			object v;
			if (!TryGetElement(source, r, c, out v)) { results[r, c] = TFlxFormulaErrorValue.ErrNA; return false; }
			TFlxFormulaErrorValue err;
			if (!TryConvertToInt(v, out value, out err)) { results[r, c] = err; return false; }
			return true;
		}

		internal static bool TryGetCellString(ref object[,] results, ref object[,] source, int r, int c, out string value)
		{
			value = String.Empty;
			object v;
			if (!TryGetElement(source, r, c, out v)) { results[r, c] = TFlxFormulaErrorValue.ErrNA; return false; }
			v = ConvertToAllowedObject(v);
			if (v is TFlxFormulaErrorValue) { results[r, c] = v; return false; }
			value = ValueConverter.ToString(v);
			return true;
		}

		/// <summary>
		/// Makes arrays of both arguments (a value becomes a 1x1 array) and grows rows and cols to the biggest size.
		/// </summary>
		internal static void ExpandArrays(ref object[,] first, ref object[,] second, object firstValue, object secondValue, ref int rows, ref int cols)
		{
			if (first == null) first = new object[,] { { firstValue } };
			if (second == null) second = new object[,] { { secondValue } };
			rows = Math.Max(rows, Math.Max(first.GetLength(0), second.GetLength(0)));
			cols = Math.Max(cols, Math.Max(first.GetLength(1), second.GetLength(1)));
		}

		internal static void ExpandArrays(ref object[,] first, ref object[,] second, ref object[,] third, object firstValue, object secondValue, object thirdValue, out object[,] results)
		{
			int rows = 1;
			int cols = 1;
			ExpandArrays(ref first, ref second, firstValue, secondValue, ref rows, ref cols);
			if (third == null) third = new object[,] { { thirdValue } };
			rows = Math.Max(rows, third.GetLength(0));
			cols = Math.Max(cols, third.GetLength(1));
			results = new object[rows, cols];
		}

		internal static bool TryGetArray(object value, out object[,] array)
		{
			array = value as object[,];
			return array != null;
		}

		internal static void EnsureArray(ref object[,] array, object value)
		{
			if (array == null) array = new object[,] { { value } };
		}

		internal static bool HaveSameSize(object[,] first, object[,] second)
		{
			return first.GetLength(0) == second.GetLength(0) && first.GetLength(1) == second.GetLength(1);
		}

		internal static bool AreSizesCompatible(object[,] first, object[,] second)
		{
			if (first == null || second == null) return true;
			return (first.GetLength(0) == 1 || second.GetLength(0) == 1 || first.GetLength(0) == second.GetLength(0))
				&& (first.GetLength(1) == 1 || second.GetLength(1) == 1 || first.GetLength(1) == second.GetLength(1));
		}

		internal static object[,] CreateResultArray(object[,] first, object[,] second)
		{
			int rows = Math.Max(first == null ? 1 : first.GetLength(0), second == null ? 1 : second.GetLength(0));
			int cols = Math.Max(first == null ? 1 : first.GetLength(1), second == null ? 1 : second.GetLength(1));
			return new object[rows, cols];
		}

		/// <summary>
		/// When value is an array, creates a result array of its size and returns true.
		/// </summary>
		internal static bool TryCreateArrayLike(object value, out object[,] results, out object[,] values)
		{
			values = value as object[,];
			if (values == null)
			{
				results = null;
				return false;
			}
			results = new object[values.GetLength(0), values.GetLength(1)];
			return true;
		}
		#endregion
	}

	/// <summary>
	/// A token that never changes once created (operators, constants): it can be shared by all formulas.
	/// </summary>
	internal abstract class ImmutableFormulaNode : FormulaNode
	{
		protected ImmutableFormulaNode(int numArgs)
			: base(numArgs)
		{
		}

		internal override FormulaNode Clone()
		{
			return this;
		}
	}
}
