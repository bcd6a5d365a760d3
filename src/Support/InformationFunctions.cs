/*
 * Information worksheet functions that classify a value, an error or a reference rather than
 * compute with it. Most derive from UnaryValueFunction, which evaluates the one argument and runs
 * the subclass Calc on each element of an array-like value, or once on a scalar. ISREF, TYPE, NA
 * and CELL override Evaluate directly: they need the raw reference, catch evaluation failures,
 * read no argument, or read two. CELL resolves a reference, then answers one of a fixed set of
 * info-type keywords about its first cell by querying that cell's workbook.
 */
using System;
using System.Globalization;
using FlexCel.Core;

namespace Support
{
    internal abstract class UnaryValueFunction : DependentFunction
    {
        /// <summary>
        /// Receives each already-evaluated element, including error values and null, so subclasses
        /// see errors instead of having them propagated past them.
        /// </summary>
        protected abstract object Calc(object value);

        protected UnaryValueFunction(FontIndex index, ParseContext parseContext) : base(1, index, parseContext)
        {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object value = tokens.EvaluateValue(context, options, cell);
            object[,] results, source;
            // For array-like input each element of source is classified on its own into the
            // same-shaped results grid, which then goes through FormulaNode.UnwrapSingleCell.
            if (FormulaNode.TryCreateArrayLike(value, out results, out source))
            {
                for (int row = 0; row < results.GetLength(0); row++)
                {
                    for (int col = 0; col < results.GetLength(1); col++)
                    {
                        results[row, col] = Calc(source[row, col]);
                    }
                }
                return FormulaNode.UnwrapSingleCell(results);
            }
            return Calc(value);
        }
    }

    internal sealed class ErrorTypeFunction : UnaryValueFunction
    {
        internal ErrorTypeFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        /// <summary>
        /// The seven error values map to 1 through 7, from #NULL! as 1 to #N/A as 7. A non-error
        /// value, or any other error code, yields #N/A.
        /// </summary>
        protected override object Calc(object value)
        {
            if (value is TFlxFormulaErrorValue)
            {
                switch ((TFlxFormulaErrorValue)value)
                {
                    case TFlxFormulaErrorValue.ErrNull:
                        return 1d;
                    case TFlxFormulaErrorValue.ErrDiv0:
                        return 2d;
                    case TFlxFormulaErrorValue.ErrValue:
                        return 3d;
                    case TFlxFormulaErrorValue.ErrRef:
                        return 4d;
                    case TFlxFormulaErrorValue.ErrName:
                        return 5d;
                    case TFlxFormulaErrorValue.ErrNum:
                        return 6d;
                    case TFlxFormulaErrorValue.ErrNA:
                        return 7d;
                }
            }
            return TFlxFormulaErrorValue.ErrNA;
        }
    }

    internal sealed class IsBlankFunction : UnaryValueFunction
    {
        internal IsBlankFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            // Only a null element counts as blank, so zero, false or any text give false.
            return value == null;
        }
    }

    internal sealed class IsErrFunction : UnaryValueFunction
    {
        internal IsErrFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            // #N/A is excluded here, so ISERR is true for the other error values only, while
            // ISERROR below also counts #N/A.
            return value is TFlxFormulaErrorValue && (TFlxFormulaErrorValue)value != TFlxFormulaErrorValue.ErrNA;
        }
    }

    internal sealed class IsErrorFunction : UnaryValueFunction
    {
        internal IsErrorFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            return value is TFlxFormulaErrorValue;
        }
    }

    internal sealed class IsLogicalFunction : UnaryValueFunction
    {
        internal IsLogicalFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            // Only a boolean counts. Numbers such as 1 or 0 give false.
            return value is bool;
        }
    }

    internal sealed class IsNaFunction : UnaryValueFunction
    {
        internal IsNaFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            return value is TFlxFormulaErrorValue && (TFlxFormulaErrorValue)value == TFlxFormulaErrorValue.ErrNA;
        }
    }

    internal sealed class IsNonTextFunction : UnaryValueFunction
    {
        internal IsNonTextFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            // The value is normalized by ConvertToAllowedObject first, so ISNONTEXT, ISNUMBER and
            // ISTEXT judge the converted type. Anything that is not a string afterwards counts as
            // non-text.
            value = FormulaNode.ConvertToAllowedObject(value);
            return !(value is string);
        }
    }

    internal sealed class IsNumberFunction : UnaryValueFunction
    {
        internal IsNumberFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            value = FormulaNode.ConvertToAllowedObject(value);
            // Only values that are a double after conversion count as numbers.
            return value is double;
        }
    }

    internal sealed class IsRefFunction : DependentFunction
    {
        internal IsRefFunction(FontIndex index, ParseContext parseContext) : base(1, index, parseContext)
        {
        }

        /// <summary>
        /// EvaluateTop is used instead of EvaluateValue so the argument can be tested as a
        /// reference. A CellReference array is treated as a range with corners at [0] and [1]. It
        /// counts only when both corners share a workbook and sheet, so a multi-sheet range gives
        /// false. Any other value gives false.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object reference = tokens.EvaluateTop(context, options, cell);
            global::CellReference[] range = reference as global::CellReference[];
            if (range != null)
            {
                if (range[0].Workbook != range[1].Workbook || range[0].Sheet != range[1].Sheet)
                {
                    return false;
                }
            }
            return reference is global::CellReference || range != null;
        }
    }

    internal sealed class IsTextFunction : UnaryValueFunction
    {
        internal IsTextFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(object value)
        {
            value = FormulaNode.ConvertToAllowedObject(value);
            return value is string;
        }
    }

    internal sealed class TypeFunction : DependentFunction
    {
        internal TypeFunction(FontIndex index, ParseContext parseContext) : base(1, index, parseContext)
        {
        }

        /// <summary>
        /// An evaluation that throws is reported as code 16 instead of propagating. Arrays give 64,
        /// numbers and null after conversion give 1, text 2 and booleans 4. Anything else, such as
        /// an error value, gives 16.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object value;
            try
            {
                object evaluated = tokens.EvaluateValue(context, options, cell);
                if (evaluated is Array)
                {
                    return 64;
                }
                value = FormulaNode.ConvertToAllowedObject(evaluated);
            }
            catch (Exception)
            {
                return 16;
            }

            if (value is double || value == null)
            {
                return 1;
            }
            if (value is string)
            {
                return 2;
            }
            if (value is bool)
            {
                return 4;
            }
            return 16;
        }
    }

    internal sealed class NaFunction : DependentFunction
    {
        internal NaFunction(FontIndex index, ParseContext parseContext) : base(0, index, parseContext)
        {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Reads no arguments and always yields #N/A.
            return TFlxFormulaErrorValue.ErrNA;
        }
    }

    internal sealed class CellFunction : DependentFunction
    {
        /// <summary>
        /// EvaluateReference reports success with this out-of-range code, so any other value is an
        /// error to return.
        /// </summary>
        private const TFlxFormulaErrorValue NoError = (TFlxFormulaErrorValue)255;

        internal CellFunction(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // CELL called with only one argument yields #N/A.
            if (argumentCount < 2)
            {
                return TFlxFormulaErrorValue.ErrNA;
            }

            global::CellReference first = null;
            global::CellReference last = null;
            object[,] array = null;
            // The reference is read before the info type because tokens are consumed last argument
            // first.
            TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cell, out first, out last, out array, false);
            if (error != NoError)
            {
                return error;
            }

            // A range spanning workbooks or sheets gives #VALUE!. Otherwise only its first corner
            // is described.
            if (first.Workbook != last.Workbook || first.Sheet != last.Sheet)
            {
                return TFlxFormulaErrorValue.ErrValue;
            }

            object infoValue = tokens.EvaluateValue(context, options, cell);
            if (infoValue is TFlxFormulaErrorValue)
            {
                return infoValue;
            }

            string infoType = ValueConverter.ToString(infoValue);
            if (infoType == null)
            {
                return TFlxFormulaErrorValue.ErrValue;
            }

            // Keywords are matched after lower-casing with the current culture. An unrecognized
            // keyword gives #VALUE!.
            switch (infoType.ToLower(CultureInfo.CurrentCulture))
            {
                case "row":
                    return (double)first.Row;
                case "col":
                    return (double)first.Col;
                case "address":
                    return GetAddress(context, first);
                case "contents":
                    return first.Workbook.EvaluateCell(first.Sheet, first.Row, first.Col, options, cell);
                case "type":
                    return GetCellType(first.Workbook.EvaluateCell(first.Sheet, first.Row, first.Col, options, cell));
                case "protect":
                    // protect is 1 when the cell's format is locked and 0 otherwise.
                    int formatIndex = first.Workbook.GetCellFormat(first.Sheet, first.Row, first.Col);
                    TFlxFormat format = first.Workbook.GetFormat(formatIndex);
                    if (format.Locked)
                    {
                        return 1;
                    }
                    return 0;
                case "prefix":
                    return GetPrefix(first);
                case "width":
                    // The column width is divided by 256, reduced by 0.75 and rounded, then
                    // clamped at zero. E.g. 2560 gives 10 - 0.75 = 9.25, rounded to 9.
                    double width = Math.Round(first.Workbook.GetColWidth(first.Sheet, first.Col, true) / 256f - 0.75);
                    if (width < 0d)
                    {
                        return 0;
                    }
                    return width;
                default:
                    return TFlxFormulaErrorValue.ErrValue;
            }
        }

        /// <summary>
        /// Builds the address as seen from the evaluating cell. The workbook name, wrapped in the
        /// workbook open and close token characters, is added only for a different workbook that
        /// has a name. The sheet name is added when workbook or sheet differ, so a same-sheet
        /// reference gets no prefix. R1C1 style is used when the evaluating workbook has
        /// OptionsR1C1 set.
        /// </summary>
        private static object GetAddress(EvalContext context, global::CellReference reference)
        {
            string sheetPrefix = string.Empty;
            if (context.Workbook != reference.Workbook && reference.WorkbookName != null)
            {
                sheetPrefix = string.Concat(new object[]
                {
                    sheetPrefix,
                    TFormulaMessages.TokenChar(TFormulaToken.fmWorkbookOpen),
                    reference.WorkbookName,
                    TFormulaMessages.TokenChar(TFormulaToken.fmWorkbookClose)
                });
            }

            if (context.Workbook != reference.Workbook || context.SheetIndex != reference.Sheet)
            {
                sheetPrefix += reference.Workbook.GetSheetName(reference.Sheet);
            }

            TCellAddress address = new TCellAddress(sheetPrefix, reference.Row, reference.Col, true, true);
            if (context.Workbook.OptionsR1C1)
            {
                return address.CellRefR1C1(reference.Row, reference.Col);
            }
            return address.CellRef;
        }

        /// <summary>
        /// Returns "b" for an empty cell, "l" for plain or rich text, and "v" for anything else,
        /// including errors.
        /// </summary>
        private static object GetCellType(object value)
        {
            if (value == null)
            {
                return "b";
            }
            if (value is string || value is TRichString)
            {
                return "l";
            }
            return "v";
        }

        /// <summary>
        /// GetCellValue fills formatIndex through its ref parameter. Only text cells get a prefix,
        /// chosen by horizontal alignment: ^ for center or center-across-selection, a double quote
        /// for right, a backslash for fill, and an apostrophe otherwise. Non-text cells give an
        /// empty string.
        /// </summary>
        private static object GetPrefix(global::CellReference reference)
        {
            int formatIndex = -1;
            object value = reference.Workbook.GetCellValue(reference.Sheet, reference.Row, reference.Col, ref formatIndex);
            TFlxFormat format = reference.Workbook.GetFormat(formatIndex);
            if (value is string || value is TRichString)
            {
                switch (format.HAlignment)
                {
                    case THFlxAlignment.center:
                    case THFlxAlignment.center_across_selection:
                        return "^";
                    case THFlxAlignment.right:
                        return "\"";
                    case THFlxAlignment.fill:
                        return "\\";
                    default:
                        return "'";
                }
            }
            return string.Empty;
        }
    }
}
