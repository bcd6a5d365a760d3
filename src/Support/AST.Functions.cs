/*
 * Evaluates a set of spreadsheet worksheet functions, each as a small class built on
 * DependentFunction, SingleNumberFunction or MultiNumberFunction. Classes that override Evaluate
 * read their own arguments from ParsedTokens, and an optional trailing argument is read before the
 * main one. Classes that override Calc receive numbers already converted by their base class;
 * there values[0] holds the divisor, significance, digit count or exponent, and the higher indices
 * hold the number being worked on. Errors travel back as TFlxFormulaErrorValue results rather than
 * exceptions, and the reference helpers use 255 to mean no error. CombinWithRepetition reuses
 * Combin.CombinationValue and Factorial.ComputeFactorial.
 */
using System;
using System.Text;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Turns a text address or a defined name into a cell reference. EvaluateErrorCheck resolves
	/// the text, and Evaluate then hands the resulting range to the evaluation stack.
	/// </summary>
	internal class Indirect : DependentFunction
	{
		internal Indirect(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			// EvaluateErrorCheck yields an error value, a single CellReference, or a two-element
			// CellReference array of corners. ExtractReferencePair reduces any of these to a first
			// and last corner, with ErrRef passed as the error to use.
			object reference = EvaluateErrorCheck(tokens, context, options, cellInfo);
			global::CellReference first = null;
			global::CellReference last = null;
			FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.ExtractReferencePair(reference, out first, out last, FlexCel.Core.TFlxFormulaErrorValue.ErrRef);
			// Any value other than 255 is an error and is returned as the result; 255 means both
			// corners were extracted.
			if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
			{
				return error;
			}
			// The context is cloned so that pointing it at the reference's workbook leaves the
			// caller's context unchanged.
			EvalContext rangeContext = context.Clone();
			rangeContext.Workbook = first.Workbook;
			// Corners in different workbooks cannot be evaluated as one range, so this case yields
			// ErrRef.
			if (first.Workbook != last.Workbook)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
			}
			return stack.EvaluateRange(rangeContext, first.Sheet, last.Sheet, first.Row, first.Col, last.Row, last.Col, options, cellInfo);
		}

		/// <summary>
		/// Splits a name at the last external-reference separator into a sheet prefix and a local
		/// name. It returns false only when the prefix is neither a sheet of the workbook nor a
		/// linked file. For a linked file, workbook is replaced, sheetIndex becomes 0 and hasSheet
		/// is cleared. With no separator, or one at index 0, the whole name is the local name and
		/// sheetIndex keeps its incoming value.
		/// </summary>
		private static bool TrySplitSheetName(ref FlexCel.Core.ExcelFile workbook, string name, ref int sheetIndex, out string localName, out bool hasSheet)
		{
			localName = null;
			int separator = name.LastIndexOf(FormulaParserBase.TokenString(FlexCel.Core.TFormulaToken.fmExternalRef));
			if (separator > 0)
			{
				hasSheet = true;
				string sheetName = name.Substring(0, separator);
				sheetIndex = workbook.GetSheetIndex(sheetName, false);
				// An index below 1 is treated as no matching sheet, and the prefix is then tried
				// as a linked file name.
				if (sheetIndex < 1)
				{
					FlexCel.Core.ExcelFile linkedFile = workbook.GetLinkedFile(sheetName);
					if (linkedFile != null)
					{
						workbook = linkedFile;
						sheetIndex = 0;
						hasSheet = false;
						localName = name.Substring(separator + 1);
						return true;
					}
					return false;
				}
				else
				{
					localName = name.Substring(separator + 1);
					return true;
				}
			}
			else
			{
				hasSheet = false;
				localName = name;
				return true;
			}
		}

		/// <summary>
		/// Looks up a name that may carry a workbook prefix and a sheet prefix. The out workbook is
		/// the file the name was searched in. Null is returned when the linked file, the sheet or
		/// the name cannot be found.
		/// </summary>
		private static FlexCel.Core.TXlsNamedRange FindNamedRange(EvalContext context, out FlexCel.Core.ExcelFile workbook, string name)
		{
			workbook = context.Workbook;
			string fileName;
			string rangeName;
			// A null fileName means the name has no workbook part, and the lookup stays in the
			// context's workbook.
			FlexCel.Core.TCellAddress.SplitWorkbookName(name, out fileName, out rangeName);
			if (fileName != null)
			{
				workbook = context.Workbook.GetLinkedFile(fileName);
			}

			if (workbook == null)
			{
				return null;
			}

			// Starts from the evaluating sheet, so an unqualified name is looked up against that
			// sheet.
			int sheetIndex = context.SheetIndex;
			string localName;
			bool hasSheet;
			if (!TrySplitSheetName(ref workbook, rangeName, ref sheetIndex, out localName, out hasSheet))
			{
				return null;
			}
			FlexCel.Core.TXlsNamedRange namedRange = workbook.GetNamedRange(localName, -1, sheetIndex);
			// When no sheet was given, a second lookup uses the whole unsplit name with sheet
			// index 0.
			if (namedRange == null && !hasSheet)
			{
				namedRange = workbook.GetNamedRange(rangeName, -1, 0);
			}

			return namedRange;
		}

		/// <summary>
		/// Returns an error value, a single CellReference when both corners are the same cell, or a
		/// two-element CellReference array of first and last corners.
		/// </summary>
		internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			bool isA1 = true;

			// With more than one argument, the style flag is read before the address. An absent or
			// true flag selects A1 style, and false selects R1C1.
			if (argumentCount > 1)
			{
				object styleValue = tokens.EvaluateValue(context, options, cellInfo);
				if (styleValue is FlexCel.Core.TFlxFormulaErrorValue)
				{
					return styleValue;
				}

				if (!FormulaNode.TryConvertToBoolean(styleValue, out isA1))
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
				}
			}

			object addressValue = tokens.EvaluateValue(context, options, cellInfo);
			if (addressValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return addressValue;
			}
			addressValue = FormulaNode.ConvertToAllowedObject(addressValue);
			try
			{
				string address = ValueConverter.ToString(addressValue);

				FlexCel.Core.ExcelFile workbook;
				int sheet1;
				int sheet2;
				int row1;
				int col1;
				int row2;
				int col2;
				// The 1-based row and column of the evaluating cell, shifted by the context
				// offsets, are passed as the origin for resolving the address. For example,
				// CellRow 4 with RowOffset 0 passes row 5.
				if (!FlexCel.Core.TCellAddress.TryResolveRange(context.Workbook, address, context.SheetIndex, out workbook, out sheet1, out sheet2, out row1, out col1, out row2, out col2, isA1 ? FlexCel.Core.TReferenceStyle.A1 : FlexCel.Core.TReferenceStyle.R1C1, context.CellRow + 1 + context.RowOffset, context.CellCol + 1 + context.ColOffset))
				{
					// Text that is not a range address is tried as a defined name. Both corners
					// then take the name's bounds on its single sheet.
					FlexCel.Core.TXlsNamedRange namedRange = FindNamedRange(context, out workbook, address);
					if (namedRange != null)
					{
						sheet1 = namedRange.SheetIndex;
						sheet2 = namedRange.SheetIndex;
						row1 = namedRange.Top;
						col1 = namedRange.Left;
						row2 = namedRange.Bottom;
						col2 = namedRange.Right;
					}
					else
					{
						return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
					}
				}

				// The caller's context is reused as is when the workbook matches; it is cloned
				// only when the address points into another file.
				EvalContext targetContext = context;
				if (context.Workbook != workbook)
				{
					targetContext = context.Clone();
					targetContext.Workbook = workbook;
				}

				global::CellReference first = new global::CellReference(targetContext.Workbook, sheet1, row1, col1);
				// A one-cell result is returned as a plain CellReference instead of a pair.
				if (sheet1 == sheet2 && row1 == row2 && col1 == col2)
				{
					return first;
				}

				global::CellReference last = new global::CellReference(targetContext.Workbook, sheet2, row2, col2);
				return new global::CellReference[]
				{ first, last };
			}
			catch (Exception)
			{
			}
			// Any exception while converting or resolving the address ends in ErrRef, the same
			// result as an address that cannot be resolved.
			return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
		}
	}

	/// <summary>
	/// With no argument, returns the evaluating cell's 1-based row, or a column of consecutive row
	/// numbers for a multi-row array formula. With a reference, returns its first row, or every row
	/// it spans when inside an array formula.
	/// </summary>
	internal sealed class Row : DependentFunction
	{
		internal Row(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			if (argumentCount == 0)
			{
				const int colCount = 1;
				int rowCount = context.ArrayRows;

				// colCount is fixed at 1, so this test is true whenever ArrayRows is 1 or less.
				if (rowCount <= 0 || (colCount == 1 && rowCount == 1))
				{
					return (double)(context.CellRow + 1 + context.RowOffset);
				}

				// For example, CellRow 4, RowOffset 0 and ArrayRows 3 give the column {5;6;7}.
				object[,] rows = new object[rowCount, colCount];
				for (int i = 0; i < rowCount; i++)
				{
					for (int j = 0; j < colCount; j++)
					{
						rows[i, j] = (double)(context.CellRow + 1 + i + context.RowOffset);
					}
				}

				return rows;
			}

			global::CellReference first = null;
			global::CellReference last = null;
			object[,] values = null;
			{
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out first, out last, out values, false);
				if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
				{
					return error;
				}
			}

			// Array formulas get one entry per row from first.Row to last.Row; rows 3 to 5 give 3,
			// 4, 5, and the one-column result goes through UnwrapSingleCell.
			if (context.IsArrayFormula)
			{
				var result = new object[(last.Row - first.Row) + 1, 1];
				for (int row = first.Row; row <= last.Row; row++)
				{
					result[row - first.Row, 0] = (double)row;
				}

				return FormulaNode.UnwrapSingleCell(result);
			}
			// Outside array formulas only the first corner's row is returned.
			return (double)first.Row;
		}
	}

	/// <summary>
	/// Column counterpart of Row. With no argument it returns the evaluating cell's 1-based column,
	/// or one row of consecutive column numbers for a multi-column array formula. With a reference
	/// it returns the first corner's column, or every column it spans inside an array formula.
	/// </summary>
	internal sealed class Column : DependentFunction
	{
		internal Column(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			if (argumentCount == 0)
			{
				const int rowCount = 1;
				int colCount = context.ArrayCols;
				// rowCount is fixed at 1, so this test is true whenever ArrayCols is 1 or less.
				if (colCount <= 0 || (colCount == 1 && rowCount == 1))
				{
					return (double)(context.CellCol + 1 + context.ColOffset);
				}

				// For example, CellCol 2, ColOffset 0 and ArrayCols 3 give the single row {3,4,5}.
				object[,] cols = new object[rowCount, colCount];
				for (int i = 0; i < rowCount; i++)
				{
					for (int j = 0; j < colCount; j++)
					{
						cols[i, j] = (double)(context.CellCol + 1 + j + context.ColOffset);
					}
				}

				return cols;
			}

			global::CellReference first = null;
			global::CellReference last = null;
			object[,] values = null;
			{
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out first, out last, out values, false);
				if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
				{
					return error;
				}
			}

			if (context.IsArrayFormula)
			{
				// The column numbers are laid down one column of the result, one row per column
				// spanned; columns 2 to 4 give 2, 3, 4 stacked vertically.
				var result = new object[(last.Col - first.Col) + 1, 1];
				for (int col = first.Col; col <= last.Col; col++)
				{
					result[col - first.Col, 0] = (double)col;
				}

				return FormulaNode.UnwrapSingleCell(result);
			}
			return (double)first.Col;
		}
	}

	/// <summary>
	/// Counts the areas in the argument using the AreaCollection overload of EvaluateReference. An
	/// absent or empty collection yields ErrNull, and otherwise the count is returned as an int.
	/// </summary>
	internal sealed class Areas : DependentFunction
	{
		internal Areas(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			object[,] values = null;
			AreaCollection areas;
			{
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out areas, out values, false);
				if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
				{
					return error;
				}
			}

			if (areas == null || areas.Count == 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNull;
			}

			return areas.Count;
		}
	}

	/// <summary>
	/// Counts the rows of its single argument, which may be a reference or an array value.
	/// </summary>
	internal sealed class Rows : DependentFunction
	{
		internal Rows(FontIndex fontIndex, ParseContext parseContext)
			: base(1, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			global::CellReference first = null;
			global::CellReference last = null;
			object[,] values = null;
			{
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out first, out last, out values, true);
				if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
				{
					return error;
				}
			}

			if (first != null)
			{
				// A reference must stay within one workbook and sheet. Abs makes the count
				// independent of corner order, so rows 3 and 7 give 5 either way round.
				if (first.Workbook != last.Workbook || first.Sheet != last.Sheet)
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
				}

				return System.Math.Abs(last.Row - first.Row) + 1;
			}

			// An argument that evaluated to an array rather than a reference reports its first
			// dimension.
			if (values != null)
			{
				return values.GetLength(0);
			}

			return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
		}
	}

	/// <summary>
	/// Same as Rows, but it counts columns: the column span of a reference, or the second dimension
	/// of an array.
	/// </summary>
	internal sealed class Columns2 : DependentFunction
	{
		internal Columns2(FontIndex fontIndex, ParseContext parseContext)
			: base(1, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			global::CellReference first = null;
			global::CellReference last = null;
			object[,] values = null;
			{
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out first, out last, out values, true);
				if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
				{
					return error;
				}
			}

			if (first != null)
			{
				if (first.Workbook != last.Workbook || first.Sheet != last.Sheet)
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
				}

				// Columns 2 to 4 give Abs(4 - 2) + 1 = 3.
				return System.Math.Abs(last.Col - first.Col) + 1;
			}

			if (values != null)
			{
				return values.GetLength(1);
			}

			return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
		}
	}

	/// <summary>
	/// Swaps rows and columns of a reference or an array value; ErrValue is passed to
	/// EvaluateReference as its error argument.
	/// </summary>
	internal sealed class Transpose : DependentFunction
	{
		internal Transpose(FontIndex fontIndex, ParseContext parseContext)
			: base(1, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			global::CellReference first = null;
			global::CellReference last = null;
			object[,] values = null;
			{
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out first, out last, out values, FlexCel.Core.TFlxFormulaErrorValue.ErrValue, true);
				if (error != (FlexCel.Core.TFlxFormulaErrorValue)255)
				{
					return error;
				}
			}

			if (first != null)
			{
				if (first.Workbook != last.Workbook || first.Sheet != last.Sheet)
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
				}

				// The reference form is only evaluated inside an array formula; elsewhere it
				// yields ErrValue.
				if (!context.IsArrayFormula)
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
				}

				// The result has one row per source column. A 2-row by 3-column source becomes 3
				// by 2, with source cell (r, c) stored at [c - first.Col, r - first.Row].
				object[,] result = new object[(last.Col - first.Col) + 1, (last.Row - first.Row) + 1];
				for (int row = first.Row; row <= last.Row; row++)
				{
					for (int col = first.Col; col <= last.Col; col++)
					{
						// Each cell is evaluated through the reference's own workbook. An abort
						// flagged during any cell stops the loop and yields ErrNA.
						result[col - first.Col, row - first.Row] = first.Workbook.EvaluateCell(first.Sheet, row, col, options, cellInfo);
						if (options.Aborted)
						{
							return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						}
					}
				}

				return FormulaNode.UnwrapSingleCell(result);
			}

			if (values != null)
			{
				// Array values are copied index by index into a new array with the dimensions
				// swapped.
				var transposed = new object[values.GetLength(1), values.GetLength(0)];
				for (int row = 0; row < values.GetLength(0); row++)
				{
					for (int col = 0; col < values.GetLength(1); col++)
					{
						transposed[col, row] = values[row, col];
					}
				}

				return FormulaNode.UnwrapSingleCell(transposed);
			}
			return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
		}
	}

	internal sealed class Mod : MultiNumberFunction
	{
		internal Mod(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		protected override object Calc(double[] values)
		{
			// values[1] is the dividend and values[0] the divisor. The C# remainder takes the
			// dividend's sign, so -7 and 3 give -1.
			return values[1] % values[0];
		}
	}

	internal sealed class Quotient : MultiNumberFunction
	{
		internal Quotient(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		protected override object Calc(double[] values)
		{
			// values[1] and values[0] are passed to FormulaNode.RoundDecimal in that order.
			return FormulaNode.RoundDecimal(values[1], values[0]);
		}
	}

	internal sealed class Abs2 : SingleNumberFunction
	{
		internal Abs2(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			return System.Math.Abs(value);
		}
	}

	internal sealed class Ceiling2 : MultiNumberFunction
	{
		internal Ceiling2(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		protected override object Calc(double[] values)
		{
			double significance = values[0];
			double number = values[1];
			// A number and significance of opposite signs yield ErrNum; a zero in either passes
			// this test.
			if (significance * number < 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			// A zero significance gives 0 for any number.
			if (significance == 0)
			{
				return 0;
			}

			significance = System.Math.Abs(significance);
			// Rounds the magnitude up to a multiple of the significance and restores the number's
			// sign. Dividing by the negated significance makes Floor act as a ceiling: 7 with 2
			// gives Floor(-3.5) = -4, times -2 = 8, and -7 with -2 gives -8.
			return System.Math.Floor(System.Math.Abs(number) / -significance) * -significance * System.Math.Sign(number);
		}
	}

	internal sealed class FloorMath : MultiNumberFunction
	{
		internal FloorMath(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		/// <summary>
		/// With one value it is the number. With two, values[0] is the significance. With three,
		/// values[0] is the mode and values[1] the significance. Missing values default to
		/// significance 1 and mode 0.
		/// </summary>
		protected override object Calc(double[] values)
		{
			double sig = 1;
			double mode = 0;
			double value;
			if (values.Length > 2)
			{
				value = values[2];
				sig = values[1];
				mode = values[0];
			}
			else if (values.Length > 1)
			{
				value = values[1];
				sig = values[0];
			}
			else
			{
				value = values[0];
			}

			if (sig == 0)
			{
				return 0;
			}

			if (value == 0)
			{
				return 0;
			}
			sig = System.Math.Abs(sig);
			// A nonzero mode with a negative number negates the significance, so the floor moves
			// toward zero. For -7 and 2, mode 0 gives Floor(-3.5) * 2 = -8, and mode 1 gives
			// Floor(3.5) * -2 = -6.
			if (mode != 0 && value < 0)
			{
				sig = -sig;
			}
			return System.Math.Floor(value / sig) * sig;
		}
	}

	internal sealed class Floor2 : MultiNumberFunction
	{
		internal Floor2(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		protected override object Calc(double[] values)
		{
			double significance = values[0];
			double number = values[1];
			if (significance * number < 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			if (significance == 0)
			{
				return 0;
			}

			significance = System.Math.Abs(significance);
			// Rounds the magnitude down to a multiple of the significance, keeping the sign: 7
			// with 2 gives 6, and -7 with -2 gives -6.
			return System.Math.Floor(System.Math.Abs(number) / significance) * significance * System.Math.Sign(number);
		}
	}

	internal sealed class CeilingMath : MultiNumberFunction
	{
		internal CeilingMath(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		/// <summary>
		/// Arguments are unpacked the same way as in FloorMath, with significance 1 and mode 0 as
		/// defaults.
		/// </summary>
		protected override object Calc(double[] values)
		{
			double sig = 1;
			double mode = 0;
			double value;
			if (values.Length > 2)
			{
				value = values[2];
				sig = values[1];
				mode = values[0];
			}
			else if (values.Length > 1)
			{
				value = values[1];
				sig = values[0];
			}
			else
			{
				value = values[0];
			}

			if (sig == 0)
			{
				return 0;
			}

			if (value == 0)
			{
				return 0;
			}
			sig = System.Math.Abs(sig);
			if (mode != 0 && value < 0)
			{
				sig = -sig;
			}
			// Dividing by -sig makes Floor act as a ceiling. 7 with 2 gives 8. -7 with 2 gives
			// Floor(3.5) * -2 = -6 in mode 0, and with a nonzero mode the negated sig gives
			// Floor(-3.5) * 2 = -8.
			return System.Math.Floor(value / -sig) * -sig;
		}
	}

	/// <summary>
	/// Rounds to a digit count by scaling the value by tens until the wanted digit is in the units
	/// place. It rounds once with the subclass's RoundToUnit and then scales back.
	/// </summary>
	internal abstract class RoundBase : MultiNumberFunction
	{
		internal RoundBase(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		protected override object Calc(double[] values)
		{
			int digits;
			FlexCel.Core.TFlxFormulaErrorValue err;
			// values[0] is the digit count; if it cannot be converted to int, the conversion's
			// error is returned.
			if (!FormulaNode.TryConvertToInt(values[0], out digits, out err))
			{
				return err;
			}

			double value = values[1];

			// copy holds the scaled value and mult the factor that undoes the scaling.
			double copy = value;
			double rt = RoundToUnit(copy);
			double mult = 1;
			// For positive digits, each pass first returns the original value if copy already
			// equals its rounded form, then multiplies copy by 10. RoundUp(3.14159, 2) scales to
			// 31.4159 and then 314.159, rounds to 315 and returns 315 * 0.01 = 3.15.
			for (int i = 0; i < digits; i++)
			{
				if (rt == copy)
				{
					return value;
				}

				copy *= 10;
				mult /= 10;
				rt = RoundToUnit(copy);
			}
			// Negative digits divide instead. RoundDown(1234.5, -2) scales to 123.45 and then
			// 12.345, rounds to 12 and returns 12 * 100 = 1200.
			for (int i = 0; i > digits; i--)
			{
				if (rt == copy)
				{
					return value;
				}

				copy /= 10;
				mult *= 10;
				rt = RoundToUnit(copy);
			}
			return rt * mult;
		}

		protected abstract double RoundToUnit(double value);
	}

	internal sealed class RoundUp : RoundBase
	{
		internal RoundUp(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override double RoundToUnit(double value)
		{
			// Rounds away from zero: 2.1 gives 3 and -2.1 gives -3.
			if (value > 0)
			{
				return System.Math.Ceiling(value);
			}

			return System.Math.Floor(value);
		}
	}

	internal sealed class RoundDown : RoundBase
	{
		internal RoundDown(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override double RoundToUnit(double value)
		{
			// Rounds toward zero: 2.9 gives 2 and -2.9 gives -2.
			if (value < 0)
			{
				return System.Math.Ceiling(value);
			}

			return System.Math.Floor(value);
		}
	}

	/// <summary>
	/// Rounds away from zero to an integer, then moves one more step away from zero when
	/// NeedsAdjustment accepts that integer. Zero takes the Floor branch and becomes 1 if it is
	/// adjusted.
	/// </summary>
	internal abstract class ParityRounding : SingleNumberFunction
	{
		internal ParityRounding(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			double rounded = 0;
			if (value > 0)
			{
				rounded = System.Math.Ceiling(value);
			}
			else
			{
				rounded = System.Math.Floor(value);
			}

			if (NeedsAdjustment(rounded))
			{
				if (rounded < 0)
				{
					rounded--;
				}
				else
				{
					rounded++;
				}
			}

			return rounded;
		}

		protected abstract bool NeedsAdjustment(double value);
	}

	internal sealed class Odd : ParityRounding
	{
		internal Odd(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override bool NeedsAdjustment(double value)
		{
			return System.Convert.ToDecimal(value) % 2 != 0;
		}
	}

	internal sealed class Even : ParityRounding
	{
		internal Even(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override bool NeedsAdjustment(double value)
		{
			return System.Convert.ToDecimal(value) % 2 == 0;
		}
	}

	internal sealed class Exp2 : SingleNumberFunction
	{
		internal Exp2(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			return System.Math.Exp(value);
		}
	}

	internal sealed class Int2 : SingleNumberFunction
	{
		internal Int2(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			return System.Math.Floor(value);
		}
	}

	internal sealed class Ln : SingleNumberFunction
	{
		internal Ln(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			if (value < 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			return System.Math.Log(value);
		}
	}

	internal class Log2 : DependentFunction
	{
		internal Log2(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			// The base defaults to 10. When a second argument exists, the base is read before the
			// number.
			double logBase = 10d;
			if (argumentCount > 1)
			{
				object baseValue = tokens.EvaluateValue(context, options, cellInfo);
				if (baseValue is FlexCel.Core.TFlxFormulaErrorValue)
				{
					return baseValue;
				}

				if (!FormulaNode.TryConvertToDouble(baseValue, out logBase))
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
				}
			}

			object argument = tokens.EvaluateValue(context, options, cellInfo);
			if (argument is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return argument;
			}

			double value;
			if (!FormulaNode.TryConvertToDouble(argument, out value))
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}

			if (value < 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			// Change of base: a value of 8 with base 2 gives Log(8) / Log(2) = 3.
			return System.Math.Log(value) / System.Math.Log(logBase);
		}
	}

	internal sealed class Log102 : SingleNumberFunction
	{
		internal Log102(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			if (value < 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			return System.Math.Log10(value);
		}
	}

	internal sealed class Power3 : MultiNumberFunction
	{
		internal Power3(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		protected override object Calc(double[] values)
		{
			// values[1] is raised to the power values[0].
			return System.Math.Pow(values[1], values[0]);
		}
	}

	internal sealed class Pi : DependentFunction
	{
		internal Pi(FontIndex fontIndex, ParseContext parseContext)
			: base(0, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			return 3.141592653589793;
		}
	}

	internal sealed class Rand : DependentFunction
	{
		/// <summary>
		/// Each function instance owns one Random created with it, and every evaluation draws the
		/// next value in [0, 1).
		/// </summary>
		internal readonly Random generator = new Random();
		internal Rand(FontIndex fontIndex, ParseContext parseContext)
			: base(0, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			return this.generator.NextDouble();
		}
	}

	internal sealed class Sign2 : SingleNumberFunction
	{
		internal Sign2(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			// Math.Sign returns an int, which is cast so the result is a double.
			return (double)System.Math.Sign(value);
		}
	}

	internal sealed class Sqrt2 : SingleNumberFunction
	{
		internal Sqrt2(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			if (value < 0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			return System.Math.Sqrt(value);
		}
	}

	internal sealed class Truncate2 : DependentFunction
	{
		internal Truncate2(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			// The digit count defaults to 0 and, when given, is read before the number.
			double sig = 0;

			if (argumentCount > 1)
			{
				object digitsValue = tokens.EvaluateValue(context, options, cellInfo);
				if (digitsValue is FlexCel.Core.TFlxFormulaErrorValue)
				{
					return digitsValue;
				}

				if (!FormulaNode.TryConvertToDouble(digitsValue, out sig))
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
				}
			}

			object argument = tokens.EvaluateValue(context, options, cellInfo);
			if (argument is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return argument;
			}

			double value;
			if (!FormulaNode.TryConvertToDouble(argument, out value))
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}

			// PowerOfTen turns the digit count into a decimal scale; a zero scale falls back to
			// plain truncation to an integer.
			decimal sigDec = FormulaNode.PowerOfTen(sig);
			if (sigDec == 0)
			{
				return System.Math.Floor(System.Math.Abs(value)) * System.Math.Sign(value);
			}

			// Works on the magnitude in decimal and reapplies the sign. With a scale of 100,
			// -3.789 becomes floor(378.9) / 100 = 3.78, then -3.78.
			return (double)(decimal.Floor((decimal)System.Math.Abs(value) * sigDec) / sigDec) * System.Math.Sign(value);
		}
	}

	internal sealed class Factorial : SingleNumberFunction
	{
		internal Factorial(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Calc(double value)
		{
			// Values above 170 are rejected because 171! exceeds the double range. The int cast
			// drops any fraction, so 5.9 is computed as 5!.
			if (value < 0 || value > 170)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			int n = (int)value;
			return ComputeFactorial(n);
		}

		/// <summary>
		/// Computes n! as a product of odd factors times a power of two. n is shifted right by
		/// decreasing amounts, and each new prefix cnt contributes the odd numbers up to the
		/// largest odd not above it. For n = 5 the prefixes are 1, 2 and 5, the odd part is 3 * 5 =
		/// 15, and the two exponent is 1 + 2 = 3, giving 120.
		/// </summary>
		internal static double ComputeFactorial(int n)
		{
			if (n < 2)
			{
				return 1d;
			}

			double result = 1;
			double result1 = 1;
			long gcd = 1;

			int cnt = 0;
			int sum = 0;
			int ndx = 1;

			// height is the floor of log2(n), so the first shift leaves cnt = 1 and the last, at
			// height 0, leaves cnt = n, which ends the loop.
			int height = (int)System.Math.Floor(System.Math.Log(n) / System.Math.Log(2d));

			while (cnt != n)
			{
				// sum adds each previous prefix and ends as the exponent of 2.
				sum += cnt;
				cnt = n >> height--;

				int prevNdx = ndx;
				if (((cnt & 1) == 1))
				{
					ndx = cnt;
				}
				else
				{
					ndx = cnt - 1;
				}

				// prevNdx is reused here as the number of new odd factors between the old and the
				// new largest odd.
				prevNdx = (ndx - prevNdx) / 2;

				if (prevNdx > 0)
				{
					// result is the product of all odds up to ndx, and result1 multiplies those
					// partial products together.
					result *= MultiplyOdds(prevNdx, ref gcd);
					result1 *= result;
				}
			}

			return result1 * System.Math.Pow(2, sum);
		}

		/// <summary>
		/// Multiplies the next count odd numbers after current, advancing current by 2 for each
		/// factor through ref, so later calls continue the odd sequence. With current 1 and count 2
		/// it returns 3 * 5 and leaves current at 5. C# evaluates the left operand first, so the
		/// halves take factors in ascending order.
		/// </summary>
		private static double MultiplyOdds(int count, ref long current)
		{
			int half = count / 2;
			if (half == 0)
			{
				return current += 2;
			}

			if (count == 2)
			{
				return (current += 2) * (current += 2);
			}

			return MultiplyOdds(count - half, ref current) * MultiplyOdds(half, ref current);
		}
	}

	internal abstract class CombinationBase : MultiNumberFunction
	{
		protected CombinationBase(FontIndex fontIndex, ParseContext parseContext)
			: base(2, fontIndex, parseContext)
		{
		}

		/// <summary>
		/// values[0] is k and values[1] is n; both must convert to int. k below 0 or above n yields
		/// ErrNum, and Compute receives the two values widened to long.
		/// </summary>
		protected override object Calc(double[] values)
		{
			int k;
			FlexCel.Core.TFlxFormulaErrorValue err;
			if (!FormulaNode.TryConvertToInt(values[0], out k, out err))
			{
				return err;
			}

			int n;
			if (!FormulaNode.TryConvertToInt(values[1], out n, out err))
			{
				return err;
			}

			if (k < 0 || n < k)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}

			return Compute(n, k);
		}
		protected abstract object Compute(long n, long k);
	}

	internal sealed class Combin : CombinationBase
	{
		internal Combin(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Compute(long n, long k)
		{
			return CombinationValue(n, k);
		}

		/// <summary>
		/// Computes C(n, k) multiplicatively in min(k, n - k) steps. After step i the result is
		/// C(high + i, i), so every partial value is a whole number in exact arithmetic. For n = 5
		/// and k = 2, high is 3 and low is 2, result starts at 4, and 4 * 5 / 2 = 10.
		/// </summary>
		internal static double CombinationValue(long n, long k)
		{
			if (n == k || k == 0)
			{
				return 1d;
			}

			long high;
			long low;
			if (k < n - k)
			{
				high = n - k;
				low = k;
			}
			else
			{
				high = k;
				low = n - k;
			}

			double result = high + 1;

			for (long i = 2; i <= low; i++)
			{
				// checked throws OverflowException if high + i overflows a long. A NaN or infinite
				// result is returned at once.
				result = result * checked(high + i) / i;
				if (double.IsNaN(result) || double.IsInfinity(result))
				{
					return result;
				}
			}

			return result;
		}
	}

	internal sealed class CombinWithRepetition : CombinationBase
	{
		internal CombinWithRepetition(FontIndex fontIndex, ParseContext parseContext)
			: base(fontIndex, parseContext)
		{
		}

		protected override object Compute(long n, long k)
		{
			// Multiplies C(n, k) by k!; n = 5 and k = 2 give 10 * 2 = 20.
			double binom = Combin.CombinationValue(n, k);
			return binom * Factorial.ComputeFactorial((int)k);
		}
	}

	internal sealed class Roman : DependentFunction
	{
		internal Roman(int argumentCount, FontIndex fontIndex, ParseContext parseContext)
			: base(argumentCount, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			// flag selects the symbol table and defaults to 0. A boolean true keeps 0 and false
			// selects 4; a number must be a non-negative int no larger than 4.
			int flag = 0;
			if (argumentCount > 1)
			{
				object flagValue = tokens.EvaluateValue(context, options, cellInfo);
				if (flagValue is FlexCel.Core.TFlxFormulaErrorValue)
				{
					return flagValue;
				}

				if (flagValue is bool)
				{
					if (!(bool)flagValue)
					{
						flag = 4;
					}
				}
				else
				{
					FlexCel.Core.TFlxFormulaErrorValue err;
					if (!FormulaNode.TryConvertToNonNegativeInt(flagValue, out flag, out err))
					{
						return err;
					}

					if (flag > 4)
					{
						return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
					}
				}
			}

			object argument = tokens.EvaluateValue(context, options, cellInfo);
			if (argument is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return argument;
			}

			int value;
			FlexCel.Core.TFlxFormulaErrorValue err1;
			if (!FormulaNode.TryConvertToNonNegativeInt(argument, out value, out err1))
			{
				return err1;
			}

			// Zero passes this check and produces an empty string, because the loop below does not
			// run.
			if (value < 0 || value > 3999)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}

			var s = new StringBuilder();
			int[] tens;
			string[] symbols;
			// Each table pairs ascending values with their symbols. Higher flags add more
			// subtractive pairs, such as 45 as VL from flag 1 onward, while the default table has
			// the thirteen standard entries.
			switch (flag)
			{
				case 1:
					tens = new[]{ 1, 4, 5, 9, 10, 40, 45, 50, 90, 95, 100, 400, 450, 500, 900, 950, 1000 };
					symbols = new[]{ "I", "IV", "V", "IX", "X", "XL", "VL", "L", "XC", "VC", "C", "CD", "LD", "D", "CM", "LM", "M" };
					break;
				case 2:
					tens = new[]{ 1, 4, 5, 9, 10, 40, 45, 49, 50, 90, 95, 99, 100, 400, 450, 490, 500, 900, 950, 990, 1000 };
					symbols = new[]{ "I", "IV", "V", "IX", "X", "XL", "VL", "IL", "L", "XC", "VC", "IC", "C", "CD", "LD", "XD", "D", "CM", "LM", "XM", "M" };
					break;
				case 3:
					tens = new[]{ 1, 4, 5, 9, 10, 40, 45, 49, 50, 90, 95, 99, 100, 400, 450, 490, 495, 500, 900, 950, 990, 995, 1000 };
					symbols = new[]{ "I", "IV", "V", "IX", "X", "XL", "VL", "IL", "L", "XC", "VC", "IC", "C", "CD", "LD", "XD", "VD", "D", "CM", "LM", "XM", "VM", "M" };
					break;
				case 4:
					tens = new[]{ 1, 4, 5, 9, 10, 40, 45, 49, 50, 90, 95, 99, 100, 400, 450, 490, 495, 499, 500, 900, 950, 990, 995, 999, 1000 };
					symbols = new[]{ "I", "IV", "V", "IX", "X", "XL", "VL", "IL", "L", "XC", "VC", "IC", "C", "CD", "LD", "XD", "VD", "ID", "D", "CM", "LM", "XM", "VM", "IM", "M" };
					break;
				default:
					tens = new[]{ 1, 4, 5, 9, 10, 40, 50, 90, 100, 400, 500, 900, 1000 };
					symbols = new[]{ "I", "IV", "V", "IX", "X", "XL", "L", "XC", "C", "CD", "D", "CM", "M" };
					break;
			}

			// Greedy conversion: each pass appends the symbol of the largest table value not above
			// the remainder and subtracts that value. With the default table, 1994 gives M, CM, XC
			// and IV, that is MCMXCIV.
			while (value > 0)
			{
				int lastValidInd = tens.Length - 1;
				int firstValidInd = 0;
				int mid = 0;
				// Binary search over tens. It stops early on an exact match; otherwise mid is left
				// on the last probed index.
				while (lastValidInd >= firstValidInd)
				{
					mid = (firstValidInd + lastValidInd) / 2;
					if (value > tens[mid])
					{
						firstValidInd = mid + 1;
					}
					else if (value >= tens[mid])
					{
						break;
					}
					else
					{
						lastValidInd = mid - 1;
					}
				}

				// If the last probe was above value, every index before it holds a smaller entry,
				// so the one just below is the largest not above value. tens[0] is 1 and value is
				// at least 1, so mid never drops below 0.
				if (value < tens[mid])
				{
					mid--;
				}

				value -= tens[mid];
				s.Append(symbols[mid]);
			}

			return s.ToString();
		}
	}
}
