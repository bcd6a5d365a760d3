/*
 * Combines values with the Euclidean algorithm, taking repeated remainders.
 */
namespace Aggregators
{
    internal class GcdAggregator: AggregatorBase
    {
        protected override double Calc(double a, double b)
        {
            return Gcd(a, b);
        }

        internal static double Gcd(double a, double b)
        {
            // Example: 12 and 18 leave b = 6, then a = 0, so 6 is returned; a zero input returns
            // the other value.
            while (a != 0 && b != 0)
            {
                if (a > b) a %= b;
                else b %= a;
            }

            if (a == 0) return b;
            return a;
        }
    }
}
