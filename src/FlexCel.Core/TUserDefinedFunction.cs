using System;
using Support;

namespace FlexCel.Core
{
    /// <summary>
    /// Base class for user defined functions. Inherit from it and implement Evaluate.
    /// </summary>
    public abstract class TUserDefinedFunction
    {
        private string FName;
        private string FInternalName;

        /// <summary>
        /// Returns the value of the function for the given parameters.
        /// </summary>
        public abstract object Evaluate(TUdfEventArgs arguments, object[] parameters);

        /// <summary>
        /// Creates a function where the name and the internal name are the same.
        /// </summary>
        protected TUserDefinedFunction(string aName)
        {
            FName = aName;
            FInternalName = aName;
        }

        /// <summary>
        /// Creates a function with a name and a different internal name.
        /// </summary>
        protected TUserDefinedFunction(string aName, string aInternalName)
        {
            FName = aName;
            FInternalName = aInternalName;
        }

        /// <summary>
        /// Name of the function.
        /// </summary>
        public string Name
        {
            get { return FName; }
            set { FName = value; }
        }

        /// <summary>
        /// Internal name of the function.
        /// </summary>
        public string InternalName
        {
            get { return FInternalName; }
            set { FInternalName = value; }
        }

        /// <summary>
        /// Checks the parameter count (when expectedCount is not negative) and that no parameter is an error.
        /// </summary>
        public static bool CheckParameters(object[] parameters, int expectedCount, out TFlxFormulaErrorValue ResultError)
        {
            // A null array or a wrong count gives #VALUE!. A negative expectedCount skips the
            // count check, so -1 accepts any number of parameters.
            if (parameters == null || (expectedCount >= 0 && parameters.Length != expectedCount))
            {
                ResultError = TFlxFormulaErrorValue.ErrValue;
                return false;
            }

            foreach (object param in parameters)
            {
                // The first error parameter found becomes the result, and later parameters are not
                // inspected.
                if (param is TFlxFormulaErrorValue)
                {
                    ResultError = (TFlxFormulaErrorValue)param;
                    return false;
                }
            }

            // ErrNA here is only a filler value. Callers must rely on the return value, not on
            // ResultError.
            ResultError = TFlxFormulaErrorValue.ErrNA;
            return true;
        }

        /// <summary>
        /// If the parameter is a range with a single cell, returns the value of the cell. Otherwise returns the parameter itself.
        /// </summary>
        public static object GetSingleParameter(ExcelFile xls, object param)
        {
            TXls3DRange Range = param as TXls3DRange;
            // Anything that is not a range, such as a number, text or an array, comes back
            // unchanged. A multi-cell range gives #VALUE!.
            if (Range == null) return param;
            if (!Range.IsOneCell) return TFlxFormulaErrorValue.ErrValue;

            ReadContext Context = xls.GetReadContext();
            // Options are created once on the workbook's read context and stay set for later
            // calls.
            if (Context.Options == null) Context.Options = new EvalOptions();
            // Only Range.Sheet1 is evaluated.
            return xls.EvaluateCell(Range.Sheet1, Range.Top, Range.Left, Context.Options, Context.State);
        }

        /// <summary>
        /// Tries to convert the parameter to a double.
        /// </summary>
        public static bool TryGetDouble(ExcelFile xls, object param, out double ResultValue, out TFlxFormulaErrorValue ResultError)
        {
            object Value = GetSingleParameter(xls, param);
            if (Value is TFlxFormulaErrorValue)
            {
                ResultValue = 0;
                ResultError = (TFlxFormulaErrorValue)Value;
                return false;
            }

            // This is preset so that a failed conversion reports #VALUE!.
            ResultError = TFlxFormulaErrorValue.ErrValue;
            return FormulaNode.TryConvertToDouble(Value, out ResultValue);
        }

        /// <summary>
        /// Tries to convert the parameter to a date.
        /// </summary>
        public static bool TryGetDate(ExcelFile xls, object param, bool SuppressTime, out DateTime ResultValue, out TFlxFormulaErrorValue ResultError)
        {
            ResultValue = DateTime.MinValue;
            ResultError = TFlxFormulaErrorValue.ErrNA;

            double Value;
            // TryGetDouble sets ResultError, replacing the ErrNA preset above.
            if (!TryGetDouble(xls, param, out Value, out ResultError)) return false;
            // Dropping the fraction drops the time of day, so 45000.75 becomes 45000.
            if (SuppressTime) Value = Math.Floor(Value);

            // Negative serial numbers, and values TryFromOADate refuses, give #VALUE!.
            // OptionsDates1904 picks the date system used for the conversion.
            if (Value < 0 || !FlxDateTime.TryFromOADate(Value, xls.OptionsDates1904, out ResultValue))
            {
                ResultError = TFlxFormulaErrorValue.ErrValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Feeds all numbers in the parameters (ranges, arrays or single values) to the aggregator.
        /// If endParam is negative, all parameters from startParam are used.
        /// </summary>
        public bool TryGetDoubleList(ExcelFile Xls, object[] parameters, int startParam, int endParam, IUserDefinedFunctionAggregator agg, out TFlxFormulaErrorValue Err)
        {
            // endParam is exclusive. With 4 parameters, startParam 1 and endParam -1, parameters 1
            // to 3 are read.
            if (endParam < 0) endParam = parameters.Length;

            for (int i = startParam; i < endParam; i++)
            {
                TXls3DRange Range;
                // The order is ranges, then 2D arrays, then single values. A failed check's Err is
                // overwritten by the next one, so only the final branch decides the error.
                if (TryGetCellRange(parameters[i], out Range, out Err))
                {
                    if (!AddRangeValues(Xls, Range, agg, out Err)) return false;
                    continue;
                }

                object[,] Values;
                if (TryGetArray(Xls, parameters[i], out Values, out Err))
                {
                    // Every array element must convert to a number. Errors and text stop the whole
                    // call, unlike ranges, where empty cells are skipped.
                    for (int r = 0; r < Values.GetLength(0); r++)
                    {
                        for (int c = 0; c < Values.GetLength(1); c++)
                        {
                            object Value = Values[r, c];
                            if (Value is TFlxFormulaErrorValue)
                            {
                                Err = (TFlxFormulaErrorValue)Value;
                                return false;
                            }

                            double d;
                            if (!FormulaNode.TryConvertToDouble(Value, out d))
                            {
                                Err = TFlxFormulaErrorValue.ErrValue;
                                return false;
                            }
                            // The aggregator can stop the whole call by returning false; its error
                            // is passed on.
                            if (!agg.Process(d, out Err)) return false;
                        }
                    }
                    continue;
                }

                double SingleValue;
                if (!TryGetDouble(Xls, parameters[i], out SingleValue, out Err)) return false;
                if (!agg.Process(SingleValue, out Err)) return false;
            }

            Err = TFlxFormulaErrorValue.ErrNA;
            return true;
        }

        /// <summary>
        /// This walks all sheets from Sheet1 to Sheet2 inclusive. Empty cells are skipped, and any
        /// value that is neither a double nor null, such as text or a boolean, gives #VALUE!.
        /// </summary>
        private bool AddRangeValues(ExcelFile Xls, TXls3DRange Range, IUserDefinedFunctionAggregator agg, out TFlxFormulaErrorValue Err)
        {
            ReadContext Context = Xls.GetReadContext();
            if (Context.Options == null) Context.Options = new EvalOptions();

            for (int sheet = Range.Sheet1; sheet <= Range.Sheet2; sheet++)
            {
                int RowCount = Xls.GetRowCount(sheet);
                for (int row = Range.Top; row <= Range.Bottom; row++)
                {
                    // Rows past the sheet's row count are not evaluated, so a whole-column range
                    // does not read every empty row.
                    if (row > RowCount) continue;
                    for (int col = Range.Left; col <= Range.Right; col++)
                    {
                        object Value = Xls.EvaluateCell(sheet, row, col, Context.Options, Context.State);
                        if (Value is TFlxFormulaErrorValue)
                        {
                            Err = (TFlxFormulaErrorValue)Value;
                            return false;
                        }

                        if (Value is double)
                        {
                            if (!agg.Process((double)Value, out Err)) return false;
                        }
                        else if (Value == null)
                        {
                            continue;
                        }
                        else
                        {
                            Err = TFlxFormulaErrorValue.ErrValue;
                            return false;
                        }
                    }
                }
            }

            Err = TFlxFormulaErrorValue.ErrNA;
            return true;
        }

        /// <summary>
        /// Tries to convert the parameter to a string.
        /// </summary>
        public static bool TryGetString(ExcelFile xls, object param, out string ResultValue, out TFlxFormulaErrorValue ResultError)
        {
            object Value = GetSingleParameter(xls, param);
            if (Value is TFlxFormulaErrorValue)
            {
                ResultError = (TFlxFormulaErrorValue)Value;
                ResultValue = null;
                return false;
            }

            ResultError = TFlxFormulaErrorValue.ErrValue;
            // Convert.ToString uses the current culture for numbers and gives an empty string for
            // null.
            ResultValue = Convert.ToString(Value);
            if (ResultValue == null) return false;

            ResultError = TFlxFormulaErrorValue.ErrNA;
            return true;
        }

        /// <summary>
        /// Tries to convert the parameter to a boolean.
        /// </summary>
        public static bool TryGetBoolean(ExcelFile xls, object param, out bool ResultValue, out TFlxFormulaErrorValue ResultError)
        {
            object Value = GetSingleParameter(xls, param);
            if (Value is TFlxFormulaErrorValue)
            {
                ResultValue = false;
                ResultError = (TFlxFormulaErrorValue)Value;
                return false;
            }

            ResultError = TFlxFormulaErrorValue.ErrValue;
            return FormulaNode.TryConvertToBoolean(Value, out ResultValue);
        }

        /// <summary>
        /// Returns true if the parameter is a cell range.
        /// </summary>
        public static bool TryGetCellRange(object param, out TXls3DRange ResultValue, out TFlxFormulaErrorValue ResultError)
        {
            // A null param fails the cast and gives false with #VALUE!.
            ResultValue = param as TXls3DRange;
            if (ResultValue != null)
            {
                ResultError = TFlxFormulaErrorValue.ErrNA;
                return true;
            }

            ResultError = TFlxFormulaErrorValue.ErrValue;
            return false;
        }

        /// <summary>
        /// Returns true if the parameter is an array.
        /// </summary>
        public static bool TryGetArray(ExcelFile xls, object param, out object[,] ResultValue, out TFlxFormulaErrorValue ResultError)
        {
            // Only two-dimensional object arrays are accepted; other array shapes return false.
            ResultValue = param as object[,];
            if (ResultValue != null)
            {
                ResultError = TFlxFormulaErrorValue.ErrNA;
                return true;
            }

            ResultError = TFlxFormulaErrorValue.ErrValue;
            return false;
        }
    }
}
