/*
 * Gathers, over ranges and arrays, the counts and nearest values needed to place the number given
 * at construction among a set of values. EvaluateRange and EvaluateArray each fill a new
 * PercentRankState through AddNumber. CombineValues merges two such states into the first. The
 * rank itself comes from PercentRankState.ComputePercentRank on the finished state.
 */
using System;
using System.Linq;
using FlexCel.Core;

namespace Support

#pragma warning restore 1591
{
    /// <summary>
    /// Used by the percent rank cell functions
    /// </summary>
    internal class PercentRankFunction : EvalStack
    {
        /// <summary>
        /// The number each collected value is compared against in AddNumber.
        /// </summary>
        private double d;

        internal PercentRankFunction(double d)
        {
            this.d = d;
        }

        internal override object EvaluateRange(EvalContext context, int firstSheet, int lastSheet, int firstRow, int firstCol, int lastRow, int lastCol, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);

            PercentRankState result = new PercentRankState();
            for (int s = firstSheet; s <= lastSheet; s++)
            {
                int maxRow = context.Workbook.GetRowCount(s);
                for (int r = firstRow; r <= lastRow; r++)
                {
                    if (r > maxRow) break;
                    if (options.ignoreHidden && context.Workbook.GetRowHidden(s, r)) continue;
                    for (int i = context.Workbook.ColToIndex(s, r, lastCol); i > 0; i--)
                    {
                        int c = context.Workbook.ColFromIndex(s, r, i);
                        if (c > lastCol) continue;
                        if (c == 0) continue;
                        if (c < firstCol) break;

                        object arg = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(s, r, c, options, cellInfo), context.Workbook.OptionsDates1904);
                        if (arg is TFlxFormulaErrorValue)
                        {
                            if (!options.collapseErrorRanges) return arg;
                            continue;
                        }

                        if (arg is double)
                        {
                            double dArg = (double)arg;
                            AddNumber(result, dArg);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sorts one value against d into the running state; for example, with d = 5, the values 2,
        /// 4, 7 and 9 leave CountBelow 2, MaxBelow 4, MinAbove 7 and Total 4.
        /// </summary>
        private void AddNumber(PercentRankState result, double d)
        {
            if (d < this.d)
            {
                if (!result.HasBelow || result.MaxBelow < d) result.MaxBelow = d;
                result.CountBelow++;
                result.HasBelow = true;
            }
            else if (d == this.d)
            {
                // An exact match pins both MaxBelow and MinAbove to d, and later values below or
                // above can never move them past it. The match is counted in Total but not in
                // CountBelow.
                result.MaxBelow = d;
                result.MinAbove = d;
                result.HasBelow = true;
                result.HasAbove = true;
            }
            else if (!result.HasAbove || result.MinAbove > d)
            {
                result.MinAbove = d;
                result.HasAbove = true;
            }
            result.Total++;
        }

        internal override object CombineValues(object a, object b)
        {
            if (a is TFlxFormulaErrorValue) return a;
            if (b is TFlxFormulaErrorValue) return b;

            PercentRankState pd1 = a as PercentRankState;
            // Either side being null, or anything other than a PercentRankState, gives #N/A.
            if (pd1 == null) return TFlxFormulaErrorValue.ErrNA;
            PercentRankState pd2 = b as PercentRankState;
            if (pd2 == null) return TFlxFormulaErrorValue.ErrNA;
            // The merge writes into pd1 and returns it, so the first argument's state is changed.
            // Counts add, and the extremes take the larger MaxBelow and the smaller MinAbove.
            pd1.Total += pd2.Total;
            pd1.CountBelow += pd2.CountBelow;

            if (pd1.HasBelow)
            {
                if (pd2.HasBelow) pd1.MaxBelow = Math.Max(pd1.MaxBelow, pd2.MaxBelow);
            }
            else
            {
                // When pd1 has nothing below, pd2's flag and value are taken as they are, even if
                // pd2 has nothing below either.
                pd1.HasBelow = pd2.HasBelow;
                pd1.MaxBelow = pd2.MaxBelow;
            }

            if (pd1.HasAbove)
            {
                if (pd2.HasAbove) pd1.MinAbove = Math.Min(pd1.MinAbove, pd2.MinAbove);
            }
            else
            {
                pd1.HasAbove = pd2.HasAbove;
                pd1.MinAbove = pd2.MinAbove;
            }

            return pd1;
        }

        internal override object EvaluateArray(object[,] array)
        {
            PercentRankState pd = new PercentRankState();
            for (int i = 0; i < array.GetLength(0); i++)
            {
                for (int j = 0; j < array.GetLength(1); j++)
                {
                    // Only double elements are counted; errors and other values in an array are
                    // skipped.
                    if (array[i, j] is double)
                    {
                        double d = (double)array[i, j];
                        AddNumber(pd, d);
                    }
                }
            }
            return pd;
        }
    }
}
