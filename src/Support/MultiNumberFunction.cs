/*
 * Evaluates worksheet functions of several kinds: numeric functions with a fixed argument count,
 * one-argument text functions, a placeholder for unknown functions, and the aggregate code used by
 * averages. The numeric and text bases apply Calc per value and spread it over array arguments,
 * building a result grid whose cells each come from Calc. Exceptions thrown by Calc inside that
 * grid are turned into formula error values. AggregateValues reads the arguments from the token
 * stream and folds them into an AggregateAccumulator holding a sum or product and a count.
 * EvaluateMeanOrCount turns that accumulator into a count or a mean, and the average classes call
 * it.
 */
using System;
using System.Globalization;
using FlexCel.Core;

namespace Support
{

    #region Base
    /// <summary>
    /// All functions that accept a fixed number of numeric arguments inherit from this class.
    /// </summary>
    internal abstract class MultiNumberFunction : DependentFunction
    {
        protected MultiNumberFunction(int numArgs, FontIndex fun, ParseContext n)
            : base(numArgs, fun, n)
        {
        }

        /// <summary>
        /// Each argument is read through EvaluateDouble into either a scalar in xArgs or an array
        /// in xArrays, and the first error stops evaluation and is returned. A result grid is built
        /// only when some argument is an array; otherwise Calc runs once on the scalars, with no
        /// exception mapping on that path.
        /// </summary>
        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            var xArgs = new double[argumentCount];
            var xArrays = new object[argumentCount][,];
            bool isArray = false;
            for (int i = 0; i < argumentCount; i++)
            {
                object error = EvaluateDouble(ptgs, context, options, cell, ref xArgs[i], out xArrays[i]);
                if (error != null) return error;
                if (xArrays[i] != null) isArray = true;
            }
            if (isArray)
            {
                // ExpandArrays is called on each neighbouring pair of arguments and grows xR and
                // xC, which start at 1 by 1, to the size of the result grid.
                int xR = 1;
                int xC = 1;

                for (int i = 0; i < argumentCount - 1; i++)
                    ExpandArrays(ref xArrays[i], ref xArrays[i + 1], xArgs[i], xArgs[i + 1], ref xR, ref xC);

                var resArray = new object[xR, xC];

                for (int r = 0; r < resArray.GetLength(0); r++)
                    for (int c = 0; c < resArray.GetLength(1); c++)
                    {
                        bool canCalc = true;
                        // xArgs is refilled for each cell. If any argument yields no value for
                        // this cell, Calc is skipped and the cell keeps whatever TryGetCellDouble
                        // left in resArray.
                        for (int i = 0; i < argumentCount; i++)
                            if (!TryGetCellDouble(ref resArray, ref xArrays[i], r, c, out xArgs[i]))
                            {
                                canCalc = false;
                                break;
                            }

                        // OverflowException derives from ArithmeticException, so it must be caught
                        // first to give ErrNum rather than ErrValue. DivideByZeroException,
                        // another ArithmeticException, gives ErrValue, and exceptions of any other
                        // type are not caught.
                        if (canCalc)
                            try
                            {
                                resArray[r, c] = Calc(xArgs);
                            }
                            catch (FlexCelException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNA;
                            }
                            catch (FormatException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrValue;
                            }
                            catch (OverflowException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNum;
                            }
                            catch (ArithmeticException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrValue;
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNum;
                            }
                    }

                return UnwrapSingleCell(resArray);
            }

            return Calc(xArgs);
        }

        protected abstract object Calc(double[] x);

    }

    internal abstract class TextFunction : DependentFunction
    {
        protected TextFunction(FontIndex fun, ParseContext n): base(1, fun, n)	
        {
        }

        /// <summary>
        /// Uses the same cell-by-cell scheme as MultiNumberFunction but with one string argument.
        /// The result grid takes the size of the argument array, and a plain string goes straight
        /// to Calc with no exception mapping.
        /// </summary>
        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            string xArg = string.Empty;
            object[,] xArray;
            object error = EvaluateString(ptgs, context, options, cell, ref xArg, out xArray);
            if (error != null) return error;
            if (xArray != null)
            {
                object[,] resArray = new object[xArray.GetLength(0), xArray.GetLength(1)];
                for (int r = 0; r < resArray.GetLength(0); r++)
                    for (int c = 0; c < resArray.GetLength(1); c++)
                    {
                        // A cell where TryGetCellString fails is not passed to Calc and keeps what
                        // that call left in resArray.
                        if (TryGetCellString(ref resArray, ref xArray, r, c, out xArg))
                            try
                            {
                                resArray[r, c] = Calc(xArg);
                            }
                            catch (FlexCelException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNA;
                            }
                            catch (FormatException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrValue;
                            }
                            catch (OverflowException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNum;
                            }
                            catch (ArithmeticException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrValue;
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNum;
                            }
                    }

                return UnwrapSingleCell(resArray);
            }
            return Calc(xArg);
        }

        protected abstract object Calc(string x);

    }
    #endregion

    /// <summary>
    /// A blank class for external functions not recognized
    /// </summary>
    internal sealed class UnsupportedFunction : DependentFunction
    {
        internal UnsupportedFunction(int numArgs, FontIndex fun, ParseContext n): base(numArgs, fun, n)
        {
        }

        /// <summary>
        /// Records a MissingFunction entry on the context, using Location.Name or a fixed fallback
        /// when that is null, and always yields ErrNA.
        /// </summary>
        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            string fname = Location.Name != null? Location.Name: "Unknown Function";
            
            context.AddUnsupported(TUnsupportedFormulaErrorType.MissingFunction, fname);
            return TFlxFormulaErrorValue.ErrNA;             
        }
    }

    /// <summary>
    /// All functions that can have multiple parameters and call all of them xArg inherit from this class.
    /// </summary>
    internal abstract class AggregateFunction : DependentFunction
    {
        /// <summary>
        /// The field names differ from the parameter names. EvaluateAggregate hands BoolsAsNumbers
        /// back as treatStringsAsNums and IgnoreLogicals back as treatBoolsAsNumbers, so each flag
        /// reaches AggregateValues under the same name it was given here.
        /// </summary>
        internal AggregateFunction(int numArgs, FontIndex fun, ParseContext n, int firstIndex, bool treatStringsAsNums, bool treatBoolsAsNumbers): base(numArgs, fun, n )
        {
            StartIndex = firstIndex;
            BoolsAsNumbers = treatStringsAsNums;
            IgnoreLogicals = treatBoolsAsNumbers;
        }

        /// <summary>
        /// Evaluates the arguments from StartIndex up. Array results are flattened with
        /// ExtractArrayOfObjects, the first error is returned, null is skipped, MissingArgument is
        /// skipped when IgnoreLogicals is set, and anything not convertible to double gives
        /// ErrValue. Each number goes to CalcOneParam with first true only for the first one; the
        /// base CalcOneParam does nothing, so result stays 0 unless a subclass overrides it.
        /// </summary>
        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            bool first = true;
            double result = 0;

            for (int i = StartIndex; i < argumentCount; i++)
            {
                object o = ptgs.EvaluateValue(context, stack, options, cell);
                object[,] esArray = o as object[,];
                if (esArray != null) 
                    o = stack.ExtractArrayOfObjects(esArray);

                if (o is TFlxFormulaErrorValue) return o;

                if (o == null) continue;

                if (IgnoreLogicals && (o is MissingArgument)) continue;

                double dValue;
                if (!TryConvertToDouble(o, out dValue)) return TFlxFormulaErrorValue.ErrValue;
                CalcOneParam(dValue, ref result, first, stack);
                first = false;
            }
            return result;
        }

        /// <summary>
        /// Aggregates without product. With CalcAverage true it returns the count of numbers as a
        /// double; with it false it returns Sum/Count, or ErrDiv0 when nothing was counted.
        /// Example: values 2, 4 and 9 give Sum 15 and Count 3, so the mean is 5.
        /// </summary>
        internal object EvaluateMeanOrCount(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo, bool CalcAverage)
        {
            object value = EvaluateAggregate(ptgs, context, stack, options, cellInfo, CalcAverage, false);
            if (value is TFlxFormulaErrorValue) return value;

            AggregateAccumulator arg = value as AggregateAccumulator;
            if (arg == null) return TFlxFormulaErrorValue.ErrNA;
    
            if (CalcAverage)
                return (double)(arg.Count);

            if (arg.Count == 0) return TFlxFormulaErrorValue.ErrDiv0;
            return arg.Sum/arg.Count;
        }

        internal object EvaluateAggregate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo, bool CalcAverage, bool UseProduct)
        {
            return AggregateValues(argumentCount, StartIndex, IgnoreLogicals, BoolsAsNumbers, ptgs, context, stack, options, cellInfo, CalcAverage, UseProduct);
        }

        //Arg has to be double or convertible to double.
        internal static object AggregateValues(int args, int firstArg, bool treatBoolsAsNumbers, bool treatStringsAsNums, ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo, bool CalcAverage, bool UseProduct)
        {
            // Reads args minus firstArg values from the token stream and returns an
            // AggregateAccumulator or an error. Without UseProduct the values are summed. With
            // UseProduct, the first counted value is added to the 0 start, later ones are
            // multiplied in, and a value of 0 or less gives ErrNum: 2, 3 and 4 give Sum 24 and
            // Count 3.
            long count = 0;
            double dValue = 0;

            for (int i = firstArg; i < args; i++)
            {
                object o = ptgs.EvaluateValue(context, stack, options, cellInfo);

                // With CalcAverage set, an error is not returned here and goes on through the
                // conversions below.
                if (!CalcAverage)
                    if (o is TFlxFormulaErrorValue) return o;

                object[,] esArray = o as object[,];
                if (esArray != null)
                    o = stack.ExtractArrayOfObjects(esArray);
                
                // An accumulator from a nested aggregate is merged. Its Sum is added, or
                // multiplied in under UseProduct once something has been counted, and an empty one
                // with Count 0 leaves the product unchanged. Its Count is always added.
                AggregateAccumulator accumulator = o as AggregateAccumulator;
                if (accumulator != null)
                {
                    if (UseProduct && count > 0)
                    {
                        if (accumulator.Count > 0)
                            dValue *= accumulator.Sum;
                    }
                    else
                    {
                        dValue += accumulator.Sum;
                    }
                    count += accumulator.Count;
                }
                else
                {
                    // A missing argument counts as 0 unless treatBoolsAsNumbers is set.
                    if (o is MissingArgument && !treatBoolsAsNumbers) o = 0.0;

                    o = ConvertToAllowedObject(o);
                    // Under treatStringsAsNums, true and false become 1 and 0, and every other
                    // non-null value that is not a double becomes 0, so strings never reach the
                    // parsing below.
                    if (treatStringsAsNums)
                    {
                        if (o is bool)
                        {
                            if ((bool)o)
                                o = 1.0;
                            else
                                o = 0.0;
                        }
                        else if (o != null && !(o is double)) o = 0.0;
                    }

                    string oAsString = o as String;
                    // An empty string is not parsed and so is not counted. Other strings are tried
                    // first as a number in the current culture, then as a date converted to a
                    // serial number using Date1904. A string that is neither stays a string and is
                    // skipped.
                    if (oAsString != null && oAsString.Length > 0)
                    {
                        double dResult = 0;
                        if (RuntimeCompat.TryParseNumber(oAsString, CultureInfo.CurrentCulture, out dResult))
                        {
                            o = dResult;
                        }
                        else
                        {
                            DateTime dt;
                            if (RuntimeCompat.TryParseDate(oAsString, out dt))
                                o = FlxDateTime.ToOADate(dt, Date1904);
                        }
                    }

                    // Only doubles are counted; any other value left at this point is ignored.
                    if (o is double)
                    {
                        if (UseProduct && ((double)o) <= 0) return TFlxFormulaErrorValue.ErrNum;

                        if (UseProduct && count > 0)
                        {
                            dValue *= ((double)o);
                        }
                        else
                        {
                            dValue += ((double)o);
                        }
                        count++;
                    }
                }
            }

            return new AggregateAccumulator(dValue, count);
        }

        internal virtual void CalcOneParam(double value, ref double result, bool first, EvalStack kind)
        {
        }
        protected int StartIndex;
        protected bool BoolsAsNumbers;
        protected bool IgnoreLogicals;
    }

    /// <summary>
    /// Holds a running sum and count passed between aggregate steps. Add and Multiply return new
    /// objects and leave both inputs unchanged, except that Multiply returns one of its inputs when
    /// the other has Count 0.
    /// </summary>
    internal class AggregateAccumulator
    {
        internal double Sum;
        internal long Count;
        internal bool IsDirty;
        internal TFlxFormulaErrorValue Error;

        internal AggregateAccumulator(double value, long count)
        {
            Sum = value;
            Count = count;   
            IsDirty = false;
        }

        internal AggregateAccumulator Add(AggregateAccumulator value)
        {
            return new AggregateAccumulator(Sum + value.Sum, Count + value.Count);
        }
        
        /// <summary>
        /// Example: (Sum 3, Count 1) times (Sum 4, Count 2) gives (Sum 12, Count 3). An empty side
        /// returns the other object itself rather than a copy.
        /// </summary>
        internal AggregateAccumulator Multiply(AggregateAccumulator value)
        {
            //Multiplications might greatly alter accuracy.
            //By separating numerator and denominator, accuracy is kept.
            if (Count == 0) return value;
            if (value.Count == 0) return this;
            return new AggregateAccumulator(Sum * value.Sum, Count + value.Count);
        }

        internal AggregateAccumulator AddWeighted(AggregateAccumulator value, double arg)
        {
            return new AggregateAccumulator(Sum + value.Sum, Count + value.Count);
        }

        internal AggregateAccumulator AddWeightedIndexed(AggregateAccumulator value, double arg, int count)
        {
            return new AggregateAccumulator(Sum + value.Sum, Count + value.Count);
        }
        internal AggregateAccumulator AddScaled(AggregateAccumulator value, double arg)
        {
            return new AggregateAccumulator(Sum + value.Sum, Count + value.Count);
        }

    }
    ///<summary>
    ///To be used with average.
    ///</summary>
    internal sealed class AverageFunction : AggregateFunction
	{
        internal AverageFunction(int numArgs, FontIndex fun, ParseContext n): base(numArgs, fun, n, 0, false, false)
		{
		}

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Passing false for CalcAverage selects the Sum/Count result in EvaluateMeanOrCount,
            // with strings parsed as numbers or dates.
            return EvaluateMeanOrCount(ptgs, context, CountAKind.Numbers, options, cell, false);
        }
	}

    internal sealed class AverageLogicalFunction : AggregateFunction
    {
        /// <summary>
        /// Unlike AverageFunction, this sets treatStringsAsNums, so booleans count as 1 or 0 and
        /// other values that are not numbers count as 0 in the mean.
        /// </summary>
        internal AverageLogicalFunction(int numArgs, FontIndex fun, ParseContext n): base(numArgs,  fun, n, 0, true, false)
        {
        }

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            return EvaluateMeanOrCount(ptgs, context, CountAKind.Values, options, cell, false);
        }
    }


}
