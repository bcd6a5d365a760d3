/*
 * Holds the statistics PercentRankFunction gathers around a value and turns them into its percent
 * rank, truncated to a number of decimal digits.
 */
using System;
using FlexCel.Core;

namespace Support

#pragma warning restore 1591
{
    /// <summary>
    /// Describes a distribution
    /// </summary>
    internal class PercentRankState
    {
        internal long Total;
        internal double MaxBelow;
        internal bool HasBelow;
        internal long CountBelow;
        internal double MinAbove;
        internal bool HasAbove;

        /// <summary>
        /// dp is the value being ranked and n is the digit count. Example: CountBelow 2, Total 5,
        /// MaxBelow 4, MinAbove 7 and dp 5 give p = 0.5 and p1 = 0.25, so the result is 0.5 −
        /// (2/3)·0.25 ≈ 0.333, which n = 3 truncates to 0.333.
        /// </summary>
        internal object ComputePercentRank(double dp, double n)
        {
            if (!this.HasBelow || !this.HasAbove) return TFlxFormulaErrorValue.ErrNA;

            if (this.CountBelow == 0 && this.Total == 1) return 1;
            if (this.Total < 2) return TFlxFormulaErrorValue.ErrNA;

            double p = CountBelow / (double)(this.Total - 1);

            double result = p;
            double p1;
            if (this.HasAbove && this.MinAbove > this.MaxBelow)
            {
                p1 = (this.CountBelow - 1) / (double)(this.Total - 1);
                result -= ((this.MinAbove - dp) / (this.MinAbove - this.MaxBelow)) * (p - p1);
            }

            // n is floored first; a Math.Pow that underflows to 0 or overflows to infinity gives
            // #DIV/0!.
            double factor = Math.Pow(10, Math.Floor(n));
            if (factor == 0 || Double.IsInfinity(factor)) return TFlxFormulaErrorValue.ErrDiv0;
            return Math.Floor(result * factor) / factor;
        }
    }
}
