/*
 * Reference and lookup worksheet functions: choosing one argument by position, shifting and
 * resizing a reference, and finding a value in the first row of a table. OFFSET and the lookup
 * base read their arguments from the token stream last argument first, so optional trailing
 * arguments are consumed before required ones. OFFSET computes its target rectangle in one shared
 * helper that feeds both value evaluation and a path returning the rectangle as cell references.
 * LookupFunctionBase parses and validates the shared lookup arguments and dispatches to exact or
 * approximate matching. Each comes in a cell-range and an in-memory-array form, which
 * HLookupFunction implements by scanning or binary-searching the first row.
 */
using System;
using FlexCel.Core;

namespace Support
{
    internal class ChooseFunction : DependentFunction
    {
        internal ChooseFunction(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        /// <summary>
        /// Slot 0, the index, is evaluated as a single value while every other slot may be any
        /// shape, so the chosen argument can be a range or array. The 0 and nulls only seed the
        /// array passed by reference to EvaluateElementwise.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object[] values = new object[argumentCount];
            ShapeKind[] kinds = new ShapeKind[argumentCount];
            for (int i = 1; i < kinds.Length; i++)
            {
                kinds[i] = ShapeKind.Any;
                values[i] = null;
            }
            kinds[0] = ShapeKind.Value;
            values[0] = 0;
            return EvaluateElementwise(tokens, context, options, cell, argumentCount, ref values, kinds, true);
        }

        protected override object CalcArguments(EvalContext context, object[] values)
        {
            // Slots 1 to argumentCount - 1 hold the choices, so valid indexes run over that range.
            // E.g. with three choices (argumentCount 4), index 3 returns values[3], while 0 or 4
            // give #VALUE!.
            int choice = (int)values[0];
            if (choice <= 0 || choice > argumentCount - 1)
            {
                return TFlxFormulaErrorValue.ErrValue;
            }
            return values[choice];
        }
    }

    internal class OffsetFunction : DependentFunction
    {
        /// <summary>
        /// EvaluateReference reports success with this out-of-range code.
        /// </summary>
        private const TFlxFormulaErrorValue NoError = (TFlxFormulaErrorValue)255;

        internal OffsetFunction(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        /// <summary>
        /// Reads width, height, column offset and row offset in that order, because tokens arrive
        /// last argument first, then reads the base reference. The shifted rectangle goes into the
        /// ref parameters. Returns null on success or the error to report. The workbook and sheet
        /// outputs are assigned only after every bounds check passes.
        /// </summary>
        private object GetOffsetRange(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, out ExcelFile firstWorkbook, out ExcelFile lastWorkbook, ref int firstSheet, ref int lastSheet, ref int firstRow, ref int firstCol, ref int lastRow, ref int lastCol)
        {
            firstWorkbook = null;
            lastWorkbook = null;

            TFlxFormulaErrorValue error;

            int width = 0;
            if (argumentCount > 4)
            {
                object widthValue = tokens.EvaluateValue(context, options, cell);
                if (widthValue is TFlxFormulaErrorValue)
                {
                    return widthValue;
                }
                // A missing width stays 0, meaning the base reference's width is kept. An explicit
                // width of 0 is #REF!. Height below follows the same rule.
                if (!(widthValue is MissingArgument))
                {
                    if (!FormulaNode.TryConvertToInt(widthValue, out width, out error))
                    {
                        return error;
                    }
                    if (width == 0)
                    {
                        return TFlxFormulaErrorValue.ErrRef;
                    }
                }
            }

            int height = 0;
            if (argumentCount > 3)
            {
                object heightValue = tokens.EvaluateValue(context, options, cell);
                if (heightValue is TFlxFormulaErrorValue)
                {
                    return heightValue;
                }
                if (!(heightValue is MissingArgument))
                {
                    if (!FormulaNode.TryConvertToInt(heightValue, out height, out error))
                    {
                        return error;
                    }
                    if (height == 0)
                    {
                        return TFlxFormulaErrorValue.ErrRef;
                    }
                }
            }

            object colsValue = tokens.EvaluateValue(context, options, cell);
            if (colsValue is TFlxFormulaErrorValue)
            {
                return colsValue;
            }
            // An array offset contributes only its top-left element. Row offsets below are treated
            // the same way.
            object[,] colsArray = colsValue as object[,];
            if (colsArray != null && colsArray.GetLength(0) > 0 && colsArray.GetLength(1) > 0)
            {
                colsValue = colsArray[0, 0];
            }
            int cols;
            if (!FormulaNode.TryConvertToInt(colsValue, out cols, out error))
            {
                return error;
            }

            object rowsValue = tokens.EvaluateValue(context, options, cell);
            if (rowsValue is TFlxFormulaErrorValue)
            {
                return rowsValue;
            }
            object[,] rowsArray = rowsValue as object[,];
            if (rowsArray != null && rowsArray.GetLength(0) > 0 && rowsArray.GetLength(1) > 0)
            {
                rowsValue = rowsArray[0, 0];
            }
            int rows;
            if (!FormulaNode.TryConvertToInt(rowsValue, out rows, out error))
            {
                return error;
            }

            // A negative size counts backwards: the start moves by |size| - 1 and the size becomes
            // positive. E.g. cols 0 and width -3 give cols -2 and width 3, so the range ends at
            // the unshifted column.
            if (width < 0)
            {
                cols += width + 1;
                width = Math.Abs(width);
            }

            if (height < 0)
            {
                rows += height + 1;
                height = Math.Abs(height);
            }

            global::CellReference first = null;
            global::CellReference last = null;
            object[,] array = null;
            TFlxFormulaErrorValue referenceError = FormulaNode.EvaluateReference(tokens, context, options, cell, out first, out last, out array, false);
            if (referenceError != NoError)
            {
                return referenceError;
            }

            // Each corner must fall within 1 to the maximum plus one, else #REF!. Without a size
            // the last corner gets the same offset, keeping the base shape. With one, it is
            // measured from the new first corner. E.g. base rows 2 to 3 with rows 1 give rows 3 to
            // 4, or rows 3 to 7 with height 5.
            firstRow = first.Row + rows;
            if (firstRow < 1 || firstRow > FlxConsts.Max_Rows + 1)
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            firstCol = first.Col + cols;
            if (firstCol < 1 || firstCol > FlxConsts.Max_Columns + 1)
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            lastRow = last.Row + rows;
            if (height != 0)
            {
                lastRow = firstRow + height - 1;
            }
            if (lastRow < 1 || lastRow > FlxConsts.Max_Rows + 1)
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            lastCol = last.Col + cols;
            if (width != 0)
            {
                lastCol = firstCol + width - 1;
            }
            if (lastCol < 1 || lastCol > FlxConsts.Max_Columns + 1)
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            firstWorkbook = first.Workbook;
            lastWorkbook = last.Workbook;
            firstSheet = first.Sheet;
            lastSheet = last.Sheet;
            return null;
        }

        /// <summary>
        /// The target must stay in one workbook, else #VALUE!. In array evaluation it must also
        /// stay on one sheet: every cell is evaluated into a grid, and #N/A is returned as soon as
        /// options.Aborted is set.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            int firstSheet = 0;
            int lastSheet = 0;
            int firstRow = 0;
            int lastRow = 0;
            int firstCol = 0;
            int lastCol = 0;
            ExcelFile firstWorkbook, lastWorkbook;
            object error = GetOffsetRange(tokens, context, options, cell, out firstWorkbook, out lastWorkbook, ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);
            if (error != null)
            {
                return error;
            }

            if (firstWorkbook != lastWorkbook)
            {
                return TFlxFormulaErrorValue.ErrValue;
            }

            if (context.ArrayEvaluation)
            {
                if (firstSheet != lastSheet)
                {
                    return TFlxFormulaErrorValue.ErrValue;
                }

                FormulaNode.NormalizeRanges(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);
                object[,] values = new object[lastRow - firstRow + 1, lastCol - firstCol + 1];
                for (int row = 0; row < values.GetLength(0); row++)
                {
                    for (int col = 0; col < values.GetLength(1); col++)
                    {
                        values[row, col] = firstWorkbook.EvaluateCell(firstSheet, firstRow + row, firstCol + col, options, cell);
                        if (options.Aborted)
                        {
                            return TFlxFormulaErrorValue.ErrNA;
                        }
                    }
                }
                return FormulaNode.UnwrapSingleCell(values);
            }

            // Otherwise the range is handed to stack.EvaluateRange with a clone of the context
            // pointed at the target workbook and first sheet, so the caller's context stays
            // unchanged.
            EvalContext rangeContext = context.Clone();
            rangeContext.SheetIndex = firstSheet;
            rangeContext.Workbook = firstWorkbook;
            return stack.EvaluateRange(rangeContext, firstSheet, lastSheet, firstRow, firstCol, lastRow, lastCol, options, cell);
        }

        /// <summary>
        /// Returns the rectangle itself rather than its values: one CellReference for a single
        /// cell, otherwise a two-element array of first and last corners. Errors from
        /// GetOffsetRange are returned unchanged.
        /// </summary>
        internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
        {
            int firstSheet = 0;
            int lastSheet = 0;
            int firstRow = 0;
            int lastRow = 0;
            int firstCol = 0;
            int lastCol = 0;
            ExcelFile firstWorkbook, lastWorkbook;
            object error = GetOffsetRange(tokens, context, options, cell, out firstWorkbook, out lastWorkbook, ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);
            if (error != null)
            {
                return error;
            }

            if (firstWorkbook == lastWorkbook && firstSheet == lastSheet && firstRow == lastRow && firstCol == lastCol)
            {
                return new global::CellReference(firstWorkbook, firstSheet, firstRow, firstCol);
            }

            global::CellReference[] range = new global::CellReference[2];
            range[0] = new global::CellReference(firstWorkbook, firstSheet, firstRow, firstCol);
            range[1] = new global::CellReference(lastWorkbook, lastSheet, lastRow, lastCol);
            return range;
        }
    }

    internal abstract class LookupFunctionBase : DependentFunction
    {
        private const TFlxFormulaErrorValue NoError = (TFlxFormulaErrorValue)255;

        protected abstract object ExactMatch(ExcelFile workbook, int sheet, int firstRow, int firstCol, int lastRow, int lastCol, object lookupValue, int resultIndex, EvalOptions options, CellInfo cell);

        protected abstract object ExactMatch(object[,] table, object lookupValue, int resultIndex);

        protected abstract object ApproximateMatch(ExcelFile workbook, int sheet, int firstRow, int firstCol, int lastRow, int lastCol, object lookupValue, int resultIndex, EvalOptions options, CellInfo cell);

        protected abstract object ApproximateMatch(object[,] table, object lookupValue, int resultIndex);

        internal LookupFunctionBase(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        /// <summary>
        /// Arguments are consumed last first: the optional range-lookup flag (approximate unless it
        /// converts to false), the 1-based result index (below 1 gives #VALUE!), the table, then
        /// the lookup value.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            bool approximate = true;
            if (argumentCount > 3)
            {
                object rangeLookup = tokens.EvaluateValue(context, options, cell);
                if (rangeLookup is TFlxFormulaErrorValue)
                {
                    return rangeLookup;
                }
                if (!FormulaNode.TryConvertToBoolean(rangeLookup, out approximate))
                {
                    return TFlxFormulaErrorValue.ErrValue;
                }
            }

            object indexValue = tokens.EvaluateValue(context, options, cell);
            if (indexValue is TFlxFormulaErrorValue)
            {
                return indexValue;
            }

            int resultIndex;
            TFlxFormulaErrorValue error;
            if (!FormulaNode.TryConvertToInt(indexValue, out resultIndex, out error))
            {
                return error;
            }
            if (resultIndex < 1)
            {
                return TFlxFormulaErrorValue.ErrValue;
            }

            global::CellReference first = null;
            global::CellReference last = null;
            object[,] table = null;
            // The table comes back either as cell corners or, when table is set, as an in-memory
            // array. A cell range must lie on one sheet of one workbook, else #REF!.
            TFlxFormulaErrorValue referenceError = FormulaNode.EvaluateReference(tokens, context, options, cell, out first, out last, out table, TFlxFormulaErrorValue.ErrValue, true);
            if (referenceError != NoError)
            {
                return referenceError;
            }

            if (first != null)
            {
                if (first.Workbook != last.Workbook || first.Sheet != last.Sheet)
                {
                    return TFlxFormulaErrorValue.ErrRef;
                }
            }

            object lookupValue = tokens.EvaluateValue(context, options, cell);
            if (lookupValue is TFlxFormulaErrorValue)
            {
                return lookupValue;
            }

            if (table != null)
            {
                if (approximate)
                {
                    return ApproximateMatch(table, lookupValue, resultIndex);
                }
                // An exact search for an empty or missing lookup value gives #N/A without
                // searching. Approximate matching still searches for it.
                if (lookupValue == null || lookupValue is MissingArgument)
                {
                    return TFlxFormulaErrorValue.ErrNA;
                }
                return ExactMatch(table, lookupValue, resultIndex);
            }

            if (approximate)
            {
                return ApproximateMatch(first.Workbook, first.Sheet, first.Row, first.Col, last.Row, last.Col, lookupValue, resultIndex, options, cell);
            }
            if (lookupValue == null || lookupValue is MissingArgument)
            {
                return TFlxFormulaErrorValue.ErrNA;
            }
            return ExactMatch(first.Workbook, first.Sheet, first.Row, first.Col, last.Row, last.Col, lookupValue, resultIndex, options, cell);
        }
    }

    internal class HLookupFunction : LookupFunctionBase
    {
        internal HLookupFunction(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        /// <summary>
        /// The row index is 1-based from the lookup row itself. E.g. table rows 5 to 7 with index 3
        /// read row 7, while index 4 lies past lastRow and gives #REF!.
        /// </summary>
        private static object GetResult(ExcelFile workbook, int sheet, int firstRow, int lastRow, int rowIndex, EvalOptions options, CellInfo cell, int col)
        {
            if (firstRow + rowIndex - 1 > lastRow)
            {
                return TFlxFormulaErrorValue.ErrRef;
            }
            return workbook.EvaluateCell(sheet, firstRow + rowIndex - 1, col, options, cell);
        }

        /// <summary>
        /// Array form: the 1-based index must fall within the table's rows, else #REF!.
        /// </summary>
        private static object GetResult(object[,] table, int rowIndex, int col)
        {
            if (rowIndex - 1 >= table.GetLength(0) || rowIndex - 1 < 0)
            {
                return TFlxFormulaErrorValue.ErrRef;
            }
            return table[rowIndex - 1, col];
        }

        protected override object ExactMatch(ExcelFile workbook, int sheet, int firstRow, int firstCol, int lastRow, int lastCol, object lookupValue, int resultIndex, EvalOptions options, CellInfo cell)
        {
            int firstSheet = 0;
            int lastSheet = 0;
            // Dummy sheet values are passed so only the row and column corners are reordered.
            FormulaNode.NormalizeRanges(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);

            // Walks the first row through the workbook's column index instead of every column
            // number. Entries before firstCol or reporting column 0 are skipped, and the loop
            // stops past lastCol. The first cell comparing equal wins, and a non-int comparison
            // counts as a mismatch.
            for (int lastIndex = workbook.ColToIndex(sheet, firstRow, lastCol), colIndex = workbook.ColToIndex(sheet, firstRow, firstCol); colIndex <= lastIndex; colIndex++)
            {
                int col = workbook.ColFromIndex(sheet, firstRow, colIndex);
                if (col >= firstCol && col != 0)
                {
                    if (col > lastCol)
                    {
                        break;
                    }

                    object comparison = FormulaNode.CompareValues(workbook.EvaluateCell(sheet, firstRow, col, options, cell), lookupValue);
                    if (comparison is int && (int)comparison == 0)
                    {
                        return GetResult(workbook, sheet, firstRow, lastRow, resultIndex, options, cell, col);
                    }
                }
            }
            return TFlxFormulaErrorValue.ErrNA;
        }

        /// <summary>
        /// Scans row 0 left to right and returns from the first equal column, or #N/A if none
        /// match.
        /// </summary>
        protected override object ExactMatch(object[,] table, object lookupValue, int resultIndex)
        {
            for (int col = 0; col < table.GetLength(1); col++)
            {
                object comparison = FormulaNode.CompareValues(table[0, col], lookupValue);
                if (comparison is int && (int)comparison == 0)
                {
                    return GetResult(table, resultIndex, col);
                }
            }
            return TFlxFormulaErrorValue.ErrNA;
        }

        /// <summary>
        /// Corners are normalized once here, because the recursive search below assumes firstCol is
        /// not after lastCol and does not normalize again.
        /// </summary>
        protected override object ApproximateMatch(ExcelFile workbook, int sheet, int firstRow, int firstCol, int lastRow, int lastCol, object lookupValue, int resultIndex, EvalOptions options, CellInfo cell)
        {
            int firstSheet = 0;
            int lastSheet = 0;
            FormulaNode.NormalizeRanges(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);
            bool found;
            return ApproximateMatch(workbook, sheet, firstRow, firstCol, lastRow, lastCol, lookupValue, resultIndex, options, cell, out found);
        }

        /// <summary>
        /// Binary search over the first row, which must be in ascending order. An exact hit returns
        /// at once. When the middle cell is empty or not comparable, the columns right of it are
        /// searched first, then those left of it, excluding the middle column.
        /// </summary>
        private object ApproximateMatch(ExcelFile workbook, int sheet, int firstRow, int firstCol, int lastRow, int lastCol, object lookupValue, int resultIndex, EvalOptions options, CellInfo cell, out bool found)
        {
            int count = lastCol - firstCol + 1;
            int low = 0;
            int high = count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                object value = workbook.EvaluateCell(sheet, firstRow, firstCol + middle, options, cell);
                object comparison = value == null ? null : FormulaNode.CompareValues(value, lookupValue);
                if (!(comparison is int))
                {
                    object result = ApproximateMatch(workbook, sheet, firstRow, firstCol + middle + 1, lastRow, lastCol, lookupValue, resultIndex, options, cell, out found);
                    if (found)
                    {
                        return result;
                    }
                    return ApproximateMatch(workbook, sheet, firstRow, firstCol, lastRow, firstCol + middle - 1, lookupValue, resultIndex, options, cell, out found);
                }

                int order = (int)comparison;
                if (order < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    if (order == 0)
                    {
                        found = true;
                        return GetResult(workbook, sheet, firstRow, lastRow, resultIndex, options, cell, firstCol + middle);
                    }
                    high = middle;
                }
            }

            // Afterwards low - 1 is the last column smaller than the lookup value, used only if it
            // exists and has the same type. E.g. 10, 20, 30 with lookup 25: middle 1 (20) sets low
            // 2, middle 2 (30) sets high 2, so index 1 (20) wins. Lookup 5 ends at -1, which gives
            // #N/A.
            low--;
            found = low >= 0;
            if (found && FormulaNode.AreSameType(workbook.EvaluateCell(sheet, firstRow, firstCol + low, options, cell), lookupValue))
            {
                return GetResult(workbook, sheet, firstRow, lastRow, resultIndex, options, cell, firstCol + low);
            }
            return TFlxFormulaErrorValue.ErrNA;
        }

        protected override object ApproximateMatch(object[,] table, object lookupValue, int resultIndex)
        {
            bool found;
            // Searches the whole first row using half-open bounds, from index 0 up to but
            // excluding the column count.
            return ApproximateMatch(table, 0, table.GetLength(1), lookupValue, resultIndex, out found);
        }

        private object ApproximateMatch(object[,] table, int low, int high, object lookupValue, int resultIndex, out bool found)
        {
            // start keeps this call's lower bound, so found asks whether a candidate lies inside
            // this sub-range rather than whether it is at or after index 0.
            int start = low;
            while (low < high)
            {
                int middle = (low + high) / 2;
                object comparison = FormulaNode.CompareValues(table[0, middle], lookupValue);
                if (!(comparison is int))
                {
                    object result = ApproximateMatch(table, middle + 1, high, lookupValue, resultIndex, out found);
                    if (found)
                    {
                        return result;
                    }
                    return ApproximateMatch(table, low, middle, lookupValue, resultIndex, out found);
                }

                int order = (int)comparison;
                if (order < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    if (order == 0)
                    {
                        found = true;
                        return GetResult(table, resultIndex, middle);
                    }
                    high = middle;
                }
            }

            low--;
            found = low >= start;
            if (found && FormulaNode.AreSameType(table[0, low], lookupValue))
            {
                return GetResult(table, resultIndex, low);
            }
            return TFlxFormulaErrorValue.ErrNA;
        }
    }
}
