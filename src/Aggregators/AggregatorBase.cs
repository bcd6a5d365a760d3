/*
 * Folds numbers into one running result through the subclass's Calc, taking the floor of each
 * input first: the first value seeds the result and each later value is combined with it. Any
 * negative input, or one above 2^53, marks the whole aggregate invalid, and Value then reports
 * ErrNum.
 */
using FlexCel.Core;


namespace Aggregators
{
    internal abstract class AggregatorBase: IUserDefinedFunctionAggregator
    {
        private double result;
        private bool hasValue;
        private bool invalid;

        public bool Process(double value, out TFlxFormulaErrorValue err)
        {
            err = TFlxFormulaErrorValue.ErrNA;
            if (value < 0) invalid = true;
            // Above 2^53 a double can no longer hold every integer exactly.
            if (value < 0 || value > System.Math.Pow(2, 53))  invalid = true;
            // Returns true even after the aggregate is invalid, so later values are still read but
            // ignored.
            if (invalid) return true;

            if (hasValue) result = Calc(result, System.Math.Floor(value));
            else
            {
                result = System.Math.Floor(value);
                hasValue = true;
            }
            return true;
        }

        public object Value
        {
            get
            {
                if (invalid || !hasValue) return TFlxFormulaErrorValue.ErrNum;
                return result;
            }
        }

        protected abstract double Calc(double value1, double value2);

    }
}
