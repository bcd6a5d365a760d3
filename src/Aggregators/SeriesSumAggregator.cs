/*
 * Sums a power series, multiplying the k-th value read (k starting at 0) by x^(n + k*m). count
 * tracks k and also tells Value whether any value arrived.
 */
using FlexCel.Core;


namespace Aggregators
{
    internal class SeriesSumAggregator: IUserDefinedFunctionAggregator
    {
        private double x;
        private double n;
        private double m;
        private double sum;
        private double count;

        public SeriesSumAggregator(double x, double n, double m)
        {
            this.x = x;
            this.n = n;
            this.m = m;
        }

        public bool Process(double value, out TFlxFormulaErrorValue err)
        {
            err = TFlxFormulaErrorValue.ErrNA;
            double aValue = value * System.Math.Pow(x, n + count * m);
            // A NaN term adds 0 instead, for example a negative x raised to a fractional power.
            if (double.IsNaN(aValue)) aValue = 0;
            sum += aValue;
            count++;
            return true;
        }

        public object Value
        {
            get
            {
                // With no coefficients at all the result is ErrNA.
                if (count == 0) return TFlxFormulaErrorValue.ErrNA;
                return sum;
            }
        }
    }
}
