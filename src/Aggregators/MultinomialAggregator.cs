/*
 * Computes (sum of values)! divided by the product of each value's factorial, building the sum and
 * the denominator as values arrive.
 */
using FlexCel.Core;


namespace Aggregators
{
    internal class MultinomialAggregator : IUserDefinedFunctionAggregator
    {
        private double denominator = 1;
        private double total;
        private bool invalid = false;

        public bool Process(double value, out TFlxFormulaErrorValue err)
        {
            err = TFlxFormulaErrorValue.ErrNA;
            // 170 caps both the inputs and the total because 170! is the largest factorial a
            // double holds. Once the aggregate is invalid, later values are ignored and Value
            // returns ErrNum.
            if (value < 0 || value > 170)  invalid = true;
            if (invalid) return true;

            // The cast truncates while the total uses Floor; for the non-negative values allowed
            // here both give the same integer, so 2.7 counts as 2.
            double fact = Support.Factorial.ComputeFactorial((int)value);
            total += System.Math.Floor(value);
            denominator *= fact;
            return true;
        }

        public object Value
        {
            get
            {
                if (invalid) return TFlxFormulaErrorValue.ErrNum;
                if (denominator == 0) return TFlxFormulaErrorValue.ErrDiv0;
                if (total > 170) return TFlxFormulaErrorValue.ErrNum;

                return Support.Factorial.ComputeFactorial((int)total) / denominator;
            }
        }
    }
}
