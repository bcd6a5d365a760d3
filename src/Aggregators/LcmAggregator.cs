/*
 * Combines values as a * b / gcd; when both are zero the gcd is zero and the result stays 0.
 */
namespace Aggregators
{
    internal class LcmAggregator: AggregatorBase
    {
        protected override double Calc(double a, double b)
        {
            double gcd = GcdAggregator.Gcd(a, b);
            if (gcd == 0) return 0;

            return a * b / gcd;
        }
    }
}
