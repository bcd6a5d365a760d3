/*
 * Evaluates statistical formula functions: normal and lognormal distributions and their inverses,
 * a z-test, and the exponential, Weibull, Poisson, binomial, negative binomial, hypergeometric and
 * gamma distributions, plus the gamma inverse and log-gamma. Each Evaluate override pulls its
 * operands one at a time from ParsedTokens in a fixed order. It passes error values through
 * unchanged, turns unconvertible values into ErrValue and out-of-domain values into ErrNum, then
 * computes a double. Single-argument functions instead implement Calc on SingleNumberFunction.
 * Once inputs grow large, the discrete distributions switch from direct factorial and combination
 * products to normalized ratio series. The gamma family shares LogGamma, a mutually delegating
 * pair of regularized incomplete gamma routines, and a bracketed Newton quantile search.
 */
using System;
using System.Linq;
using System.Web;

using FlexCel.Core;

namespace Support
{
    /// <summary>
    /// Normal quantile for a given mean and standard deviation, obtained by scaling a
    /// standard-normal quantile; the base is constructed for three operands.
    /// </summary>
    internal sealed class NormalInverseFunction : NormalDistributionBase
    {
        internal NormalInverseFunction(FontIndex font, ParseContext parseContext) : base(3, font, parseContext)
        {
        }
        /// <summary>
        /// Operands are read as standard deviation, then mean, then probability. Each EvaluateValue
        /// call consumes the next value from tokens, so reordering these blocks would bind values
        /// to the wrong parameters.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object stdDevValue = tokens.EvaluateValue(context, options, cell);
            if (stdDevValue is TFlxFormulaErrorValue) return stdDevValue;
            double stdDev;
            if (!FormulaNode.TryConvertToDouble(stdDevValue,out stdDev)) return TFlxFormulaErrorValue.ErrValue;
            // A zero or negative standard deviation describes no distribution, so ErrNum is
            // returned before the other operands are read.
            if (stdDev<=0)return TFlxFormulaErrorValue.ErrNum;

            object meanValue = tokens.EvaluateValue(context, options, cell);
            if (meanValue is TFlxFormulaErrorValue) return meanValue;
            double mean;
            if (!FormulaNode.TryConvertToDouble(meanValue, out mean)) return TFlxFormulaErrorValue.ErrValue;

            object probabilityValue = tokens.EvaluateValue(context, options,cell);
            if(probabilityValue is TFlxFormulaErrorValue) return probabilityValue;
            double probability;
            if(!FormulaNode.TryConvertToDouble(probabilityValue,out probability)) return TFlxFormulaErrorValue.ErrValue;
            // Both ends are excluded because the quantile at 0 or 1 would be infinite.
            if (probability<=0 || probability >= 1)return TFlxFormulaErrorValue.ErrNum;

            // Shifting and scaling the standard quantile gives the requested distribution.
            // Example: z = 1.96 with mean 10 and standard deviation 2 gives 1.96*2+10 = 13.92.
            double z=NormalDistributionBase.ComputeInverseStandardNormal(probability);
            return z * stdDev + mean;
        }
    }

    /// <summary>
    /// Standard normal cumulative probability of one number; SingleNumberFunction handles the
    /// operand, and Calc only forwards x.
    /// </summary>
    internal sealed class StandardNormalCdfFunction : SingleNumberFunction
    {
        internal StandardNormalCdfFunction(FontIndex font, ParseContext parseContext) : base(font, parseContext) { }
        protected override object Calc(double x)
        {
            return NormalDistributionBase.ComputeStandardNormalCdf(x);
        }
    }
    /// <summary>
    /// Inverse of the standard normal CDF for a single probability.
    /// </summary>
    internal sealed class StandardNormalInverseFunction : SingleNumberFunction
    {
        internal StandardNormalInverseFunction(FontIndex font, ParseContext parseContext) : base(font, parseContext) { }
        protected override object Calc(double probability)
        {
            double p=probability;
            // Uses the same open interval (0,1) as the general inverse, returning ErrNum instead
            // of an infinite quantile.
            if(p<=0 || p>=1)return TFlxFormulaErrorValue.ErrNum;
            double z=NormalDistributionBase.ComputeInverseStandardNormal(p);
            return z;
        }        
    }

    /// <summary>
    /// Lognormal cumulative probability; the operand count comes from the caller, and Evaluate
    /// reads three operands.
    /// </summary>
    internal sealed class LogNormalCdfFunction : NormalDistributionBase
    {
       internal LogNormalCdfFunction(int argCount, FontIndex font, ParseContext parseContext) : base(argCount, font, parseContext)
        {
        }
        /// <summary>
        /// Read order is standard deviation, mean, then x.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object stdDevValue = tokens.EvaluateValue(context, options, cell);
            if (stdDevValue is TFlxFormulaErrorValue) return stdDevValue;
            double stdDev;
            if (!FormulaNode.TryConvertToDouble(stdDevValue, out stdDev)) return TFlxFormulaErrorValue.ErrValue;
            if (stdDev <= 0) return TFlxFormulaErrorValue.ErrNum;

            object meanValue = tokens.EvaluateValue(context, options, cell);
            if (meanValue is TFlxFormulaErrorValue) return meanValue;
            double mean;
            if (!FormulaNode.TryConvertToDouble(meanValue, out mean)) return TFlxFormulaErrorValue.ErrValue;

            object xValue = tokens.EvaluateValue(context, options, cell);
            if (xValue is TFlxFormulaErrorValue) return xValue;
            double x;
            if (!FormulaNode.TryConvertToDouble(xValue, out x)) return TFlxFormulaErrorValue.ErrValue;
            // ln x is undefined for x ≤ 0, so such x yields ErrNum rather than a probability of 0.
            if (x <= 0) return TFlxFormulaErrorValue.ErrNum;

            // Standardizes ln x. Example: x = e, mean 0 and standard deviation 1 give z = (1-0)/1
            // = 1, and the result is the standard normal CDF at 1.
            double z = (Math.Log(x) - mean) / stdDev;
            return NormalDistributionBase.ComputeStandardNormalCdf(z);
        }
    }


    /// <summary>
    /// Lognormal quantile: exponentiates a normal quantile built from the log-scale mean and
    /// standard deviation.
    /// </summary>
    internal sealed class LogNormalInverseFunction : NormalDistributionBase
    {
        internal LogNormalInverseFunction(FontIndex font, ParseContext parseContext) : base(3, font, parseContext)
        {
        }
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object stdDevValue = tokens.EvaluateValue(context, options, cell);
            if (stdDevValue is TFlxFormulaErrorValue) return stdDevValue;
            double stdDev;
            if (!FormulaNode.TryConvertToDouble(stdDevValue, out stdDev)) return TFlxFormulaErrorValue.ErrValue;
            if (stdDev <= 0) return TFlxFormulaErrorValue.ErrNum;

            object meanValue = tokens.EvaluateValue(context, options, cell);
            if (meanValue is TFlxFormulaErrorValue) return meanValue;
            double mean;
            if (!FormulaNode.TryConvertToDouble(meanValue, out mean)) return TFlxFormulaErrorValue.ErrValue;

            object probabilityValue = tokens.EvaluateValue(context, options, cell);
            if (probabilityValue is TFlxFormulaErrorValue) return probabilityValue;
            double probability;
            if (!FormulaNode.TryConvertToDouble(probabilityValue, out probability)) return TFlxFormulaErrorValue.ErrValue;
            // As with the normal inverses, probability must lie strictly between 0 and 1.
            if (probability <= 0 || probability >= 1) return TFlxFormulaErrorValue.ErrNum;

            // Example: z = 1, mean 0 and standard deviation 0.5 give e^0.5 ≈ 1.6487.
            double z =NormalDistributionBase.ComputeInverseStandardNormal(probability);
            return Math.Exp(mean + stdDev * z);
        }
    }

    /// <summary>
    /// One-tailed z-test p-value of a data operand against a value x, with an optional known sigma.
    /// </summary>
    internal sealed class ZTestFunction : NormalDistributionBase
    {
        internal ZTestFunction(int argCount, FontIndex font, ParseContext parseContext) : base(argCount, font, parseContext)
        {
        }
        /// <summary>
        /// Read order: sigma, only when more than two operands were given, then x, then the data
        /// operand.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // -1 means no sigma was supplied, because a supplied sigma ≤ 0 is already rejected.
            // The sample standard deviation is computed further down only while sigma stays
            // negative.
            double sigma = -1;

            object sigmaValue;
            if (argumentCount > 2)
            {
                sigmaValue = tokens.EvaluateValue(context, options, cell);
                if (sigmaValue is TFlxFormulaErrorValue) return sigmaValue;
                if (!FormulaNode.TryConvertToDouble(sigmaValue, out sigma)) return TFlxFormulaErrorValue.ErrValue;
                if (sigma <= 0) return TFlxFormulaErrorValue.ErrNum;
            }

            object xValue = tokens.EvaluateValue(context, options, cell);
            if (xValue is TFlxFormulaErrorValue) return xValue;

            double x;
            if (!FormulaNode.TryConvertToDouble(xValue, out x)) return TFlxFormulaErrorValue.ErrValue;

            // Saving the position lets the data operand be walked twice. The first pass gets the
            // count and sum; the second pass, after rewinding, gets the squared deviations around
            // the mean from the first pass.
            int position = tokens.GetPosition();
            // Evaluating with CountAKind.Instance is expected to yield an AggregateAccumulator;
            // any other result is treated as ErrValue.
            object countValue = tokens.EvaluateValue(context, CountAKind.Instance, options, cell);
            if (countValue is TFlxFormulaErrorValue) return countValue;
            AggregateAccumulator values = countValue as AggregateAccumulator;
            if (values == null) return TFlxFormulaErrorValue.ErrValue;
            // An error met during accumulation is stored in the accumulator and returned here. An
            // empty data set has no mean, so it yields ErrNA.
            if (values.IsDirty) return values.Error;
            if (values.Count == 0) return TFlxFormulaErrorValue.ErrNA;

            double mean = values.Sum / values.Count;

            if (sigma < 0)
            {
                tokens.SetPosition(position);
                // SumSquaredDeviationsFunction receives the first-pass mean, so this accumulator's
                // Sum is the total of (v - mean)^2.
                object deviationsValue = tokens.EvaluateValue(context, new SumSquaredDeviationsFunction(mean, false), options, cell);
                if (deviationsValue is TFlxFormulaErrorValue) return deviationsValue;

                AggregateAccumulator deviations = deviationsValue as AggregateAccumulator;
                if (deviations == null) return TFlxFormulaErrorValue.ErrValue;
                if (deviations.IsDirty) return deviations.Error;
                if (deviations.Count <= 1) return TFlxFormulaErrorValue.ErrDiv0;
                // Dividing by Count - 1 gives the sample variance, which is why fewer than two
                // values give ErrDiv0. Data whose values are all equal give variance 0, which also
                // gives ErrDiv0.
                double variance = deviations.Sum / (deviations.Count - 1);
                if (variance <= 0) return TFlxFormulaErrorValue.ErrDiv0;
                sigma = Math.Sqrt(variance);
                if (sigma <= 0) return TFlxFormulaErrorValue.ErrDiv0;
            }

            double count = values.Count;

            // (mean - x)/sigma*sqrt(n) is the standardized distance of the sample mean. Example:
            // data 1,2,3 and x = 1 give mean 2, squared deviations 2, variance 1 and sigma 1. The
            // argument is then (2-1)/1*sqrt(3) ≈ 1.732, and the result is 1 minus the standard
            // normal CDF there.
            return 1- NormalDistributionBase.ComputeStandardNormalCdf((mean - x)/sigma * Math.Sqrt(count));
        }
    }
    /// <summary>
    /// Exponential distribution, returning either the density or the cumulative probability
    /// depending on a boolean operand.
    /// </summary>
    internal sealed class ExponentialFunction : NormalDistributionBase
    {
        internal ExponentialFunction(FontIndex font, ParseContext parseContext) : base(3, font, parseContext)
        {
        }

        /// <summary>
        /// Read order: cumulative flag, lambda, then x.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object cumulativeValue = tokens.EvaluateValue(context, options, cell);
            if (cumulativeValue is TFlxFormulaErrorValue) return cumulativeValue;
            bool cumulative;
            if (!FormulaNode.TryConvertToBoolean(cumulativeValue, out cumulative)) return TFlxFormulaErrorValue.ErrValue;

            object lambdaValue = tokens.EvaluateValue(context, options, cell);
            if (lambdaValue is TFlxFormulaErrorValue) return lambdaValue;
            double lambda;
            if (!FormulaNode.TryConvertToDouble(lambdaValue, out lambda)) return TFlxFormulaErrorValue.ErrValue;
            if (lambda <= 0) return TFlxFormulaErrorValue.ErrNum;

            object xValue = tokens.EvaluateValue(context, options, cell);
            if (xValue is TFlxFormulaErrorValue) return xValue;
            double x;
            if (!FormulaNode.TryConvertToDouble(xValue, out x)) return TFlxFormulaErrorValue.ErrValue;
            // x = 0 is accepted; negative x yields ErrNum rather than a probability of 0.
            if (x < 0) return TFlxFormulaErrorValue.ErrNum;

            // Example: lambda 2 and x 1 give a CDF of 1 - e^-2 ≈ 0.8647 and a density of 2*e^-2 ≈
            // 0.2707.
            if (cumulative)
                return 1-Math.Exp(-lambda * x);

            return lambda * Math.Exp(-lambda * x);
        }
    }

    /// <summary>
    /// Weibull distribution with separate shape and scale operands, returning the density or the
    /// cumulative probability.
    /// </summary>
    internal sealed class WeibullFunction : NormalDistributionBase
    {
        internal WeibullFunction(FontIndex font, ParseContext parseContext) : base(4, font, parseContext) { }

        /// <summary>
        /// Read order: cumulative flag, scale, shape, then x; scale and shape must both be
        /// positive.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object cumulativeValue = tokens.EvaluateValue(context, options, cell);
            if (cumulativeValue is TFlxFormulaErrorValue) return cumulativeValue;
            bool cumulative;
            if (!FormulaNode.TryConvertToBoolean(cumulativeValue, out cumulative)) return TFlxFormulaErrorValue.ErrValue;

            object scaleValue = tokens.EvaluateValue(context, options, cell);
            if (scaleValue is TFlxFormulaErrorValue) return scaleValue;
            double scale;
            if (!FormulaNode.TryConvertToDouble(scaleValue, out scale)) return TFlxFormulaErrorValue.ErrValue;
            if (scale <= 0) return TFlxFormulaErrorValue.ErrNum;

            object shapeValue = tokens.EvaluateValue(context, options, cell);
            if (shapeValue is TFlxFormulaErrorValue) return shapeValue;
            double shape;
            if (!FormulaNode.TryConvertToDouble(shapeValue, out shape)) return TFlxFormulaErrorValue.ErrValue;
            if (shape <= 0) return TFlxFormulaErrorValue.ErrNum;

            object xValue = tokens.EvaluateValue(context, options, cell);
            if (xValue is TFlxFormulaErrorValue) return xValue;
            double x;
            if (!FormulaNode.TryConvertToDouble(xValue, out x)) return TFlxFormulaErrorValue.ErrValue;
            if (x < 0) return TFlxFormulaErrorValue.ErrNum;

            // When x equals scale, the CDF is 1 - e^-1 ≈ 0.6321 for any shape.
            if (cumulative)
                return 1 - Math.Exp(-Math.Pow(x / scale, shape));

            // With shape 1 this density reduces to (1/scale)*e^(-x/scale), the exponential density
            // with lambda 1/scale.
            return shape / Math.Pow(scale, shape) * Math.Pow(x, shape - 1) * Math.Exp(-Math.Pow(x / scale, shape));
        }
    }
    /// <summary>
    /// Poisson probability of exactly x events, or of at most x events when cumulative.
    /// </summary>
    internal sealed class PoissonFunction : NormalDistributionBase
    {
        internal PoissonFunction(FontIndex font, ParseContext parseContext) : base(3, font, parseContext) { }

        /// <summary>
        /// Computes a Poisson probability without forming e^-mean, mean^x or x!. The term at pivot
        /// = floor(mean) gets weight 1, the other weights are built outward from neighbour ratios,
        /// and the selected weight is divided by the total so the missing common factor cancels.
        /// </summary>
        static double PoissonCdfSeries(int x, double mean, bool cumulative)
        {
            double total = 0;
            double selected = 0;
            const double epsilon = 1e-12;
            int pivot = (int)mean;

            // The pivot term is selected when it equals x, or in cumulative mode when it lies
            // below x.
            total++;
            if (pivot == x) selected++;
            if (cumulative && pivot < x) selected++;

            double previous = 1;
            bool done = false;
            // Upward walk: term(k) = term(k-1)*mean/k. Because k > mean here, every ratio is below
            // 1 and the terms only shrink. The walk stops once a term falls to 1e-12 of the pivot
            // weight, or when k passes 100000.
            for (int k = pivot + 1; !done && k <= 100000; k++)
            {
                double term = previous * mean / k;
                total += term;
                if (k == x) selected += term;
                // In cumulative mode every k below x is added as well, so selected ends as the
                // weight of all k ≤ x.
                if (cumulative && k < x) selected += term;
                if (term <= epsilon) done = true;
                previous = term;
            }

            previous = 1;
            done = false;
            // Downward walk: term(k) = term(k+1)*(k+1)/mean, with ratios at most 1, down to 0 or
            // the same cut-off. When mean is 0 the pivot is 0, this loop does not run, and the
            // upward loop stops at its first zero term.
            for (int k = pivot - 1; !done && k >= 0; k--)
            {
                double term = previous * (k + 1) / mean;
                total += term;
                if (k == x) selected += term;
                if (cumulative && k < x) selected += term;
                if (term <= epsilon) done = true;
                previous = term;
            }
            // Example: mean 2, x 2, not cumulative. The weights are 1, 0.5, 1, 2/3, 1/3, … for k =
            // 0, 1, 2, 3, 4, …; they total about e^2/2 ≈ 3.6945, so the result is 1/3.6945 ≈
            // 0.2707.
            return selected / total;
        }
        /// <summary>
        /// A single Poisson term. The caller supplies the factorial so the cumulative loop can keep
        /// a running product instead of recomputing it.
        /// </summary>
        static double PoissonTerm(int x, double mean, double factorial)
        {
            return Math.Exp(-mean) * Math.Pow(mean, x) / factorial;
        }
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object cumulativeValue = tokens.EvaluateValue(context, options, cell);
            if (cumulativeValue is TFlxFormulaErrorValue) return cumulativeValue;
            bool cumulative;
            if (!FormulaNode.TryConvertToBoolean(cumulativeValue, out cumulative)) return TFlxFormulaErrorValue.ErrValue;

            object meanValue = tokens.EvaluateValue(context, options, cell);
            if (meanValue is TFlxFormulaErrorValue) return meanValue;
            double mean;
            if (!FormulaNode.TryConvertToDouble(meanValue, out mean)) return TFlxFormulaErrorValue.ErrValue;
            if (mean < 0) return TFlxFormulaErrorValue.ErrNum;

            object xValue = tokens.EvaluateValue(context, options, cell);
            if (xValue is TFlxFormulaErrorValue) return xValue;
            int x;
            TFlxFormulaErrorValue error;
            // TryConvertToInt reports which error applies, and that error is returned as is.
            if (!FormulaNode.TryConvertToInt(xValue, out x, out error)) return error;
            if (x < 0) return TFlxFormulaErrorValue.ErrNum;

            // The ratio series is used when mean^x would reach 1e290 or when x! would exceed 170!,
            // since 171! is beyond double range. With mean 0 and x 0, 0*Log10(0) is NaN, the
            // comparison is false, and the direct formula returns 1.
            if (x*Math.Log10(mean)>=290 || x>170)
                return PoissonCdfSeries(x, mean, cumulative);

            if (cumulative)
            {
                double sum = 0;
                double factorial = 1;
                // factorial equals k! when term k is added and is then advanced to (k+1)!.
                // Example: mean 2, x 1 gives e^-2*(1 + 2) ≈ 0.4060.
                for (int k = 0; k <= x; k++)
                {
                    sum += PoissonTerm(k, mean, factorial);
                    factorial = factorial * (k + 1);
                }
                return sum;
            }
            return PoissonTerm(x, mean, Factorial.ComputeFactorial(x));
        }
    }
    /// <summary>
    /// Binomial probability of a number of successes in a number of trials, either exact or
    /// cumulative.
    /// </summary>
    internal sealed class BinomialFunction : NormalDistributionBase 
    {
        internal BinomialFunction(FontIndex font, ParseContext parseContext) : base(4, font, parseContext) { }

        /// <summary>
        /// Uses the same normalized-ratio scheme as the Poisson series, with pivot
        /// floor(trials*probability) and k limited to 0..trials. NegativeBinomialFunction also
        /// calls this method. Example: 2 trials, p 0.5, 1 success. The weights are 0.5, 1, 0.5, so
        /// the total is 2 and the result is 0.5.
        /// </summary>
        internal static double BinomialCdfSeries(int successes, int trials, double probability, bool cumulative)
        {
            double total = 0;
            double selected = 0;
            const double epsilon = 1e-12;
            int pivot = (int)(trials * probability);

            total++;
            if (pivot == successes) selected++;
            if (cumulative && pivot < successes) selected++;

            double previous = 1;
            bool done = false;
            for (int k = pivot + 1; !done && k <= trials; k++)
            {
                // P(k)/P(k-1) = (n-k+1)p / (k(1-p)).
                double term = previous * (trials - k + 1) * probability / (k * (1 - probability));
                total += term;
                if (k == successes) selected += term;
                if (cumulative && k < successes) selected += term;
                if (term <= epsilon) done = true;
                previous = term;
            }

            previous = 1;
            done = false;
            for (int k = pivot - 1; !done && k >= 0; k--)
            {
                // P(k)/P(k+1) = (k+1)(1-p) / ((n-k)p).
                double term = previous * (k + 1) * (1 - probability) / ((trials - k) * probability);
                total += term;
                if (k == successes) selected += term;
                if (cumulative && k < successes) selected += term;
                if (term <= epsilon) done = true;
                previous = term;
            }
            return selected / total;
        }

        /// <summary>
        /// C(n,k)·p^k·(1-p)^(n-k), where Combin.CombinationValue supplies the coefficient.
        /// </summary>
        static double BinomialTerm(int successes, int trials, double probability)
        {
            return Combin.CombinationValue(trials, successes)* Math.Pow(probability, successes) * Math.Pow(1 - probability, trials - successes);
        }
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object cumulativeValue = tokens.EvaluateValue(context, options, cell);
            if (cumulativeValue is TFlxFormulaErrorValue) return cumulativeValue;
            bool cumulative;
            if (!FormulaNode.TryConvertToBoolean(cumulativeValue, out cumulative)) return TFlxFormulaErrorValue.ErrValue;

            object probabilityValue = tokens.EvaluateValue(context, options, cell);
            if (probabilityValue is TFlxFormulaErrorValue) return probabilityValue;
            double probability;
            if (!FormulaNode.TryConvertToDouble(probabilityValue, out probability)) return TFlxFormulaErrorValue.ErrValue;
            // Probability uses the closed interval [0,1]. At p = 0, Math.Pow(0,0) = 1 makes the k
            // = 0 term exactly 1.
            if (probability < 0 || probability > 1) return TFlxFormulaErrorValue.ErrNum;

            object trialsValue = tokens.EvaluateValue(context, options, cell);
            if (trialsValue is TFlxFormulaErrorValue) return trialsValue;
            int trials;
            TFlxFormulaErrorValue error;
            if (!FormulaNode.TryConvertToInt(trialsValue, out trials, out error)) return error;
            if (trials < 0) return TFlxFormulaErrorValue.ErrNum;

            object successesValue = tokens.EvaluateValue(context, options, cell);
            if (successesValue is TFlxFormulaErrorValue) return successesValue;
            int successes;
            if (!FormulaNode.TryConvertToInt(successesValue, out successes, out error)) return error;
            // More successes than trials, or fewer than zero, cannot occur, so the result is
            // ErrNum.
            if (successes < 0 || successes > trials) return TFlxFormulaErrorValue.ErrNum;

            // At 1030 or more trials, the ratio series replaces products of combinations and
            // powers.
            if (trials>=1030)
                return BinomialCdfSeries(successes, trials, probability, cumulative);

            if (cumulative)
            {
                double sum = 0;
                // The cumulative result sums the exact terms for k = 0..successes. Example: 2
                // trials, p 0.5, 1 success gives 0.25 + 0.5 = 0.75.
                for (int k = 0; k <= successes; k++)
                {
                    sum += BinomialTerm(k, trials,probability);
                }
                return sum;
            }

            return BinomialTerm(successes, trials, probability);
        }
    }
    /// <summary>
    /// Negative binomial probability of a number of failures occurring before a given number of
    /// successes.
    /// </summary>
    internal sealed class NegativeBinomialFunction : NormalDistributionBase
    {
        internal NegativeBinomialFunction(int argCount, FontIndex font, ParseContext parseContext) : base(argCount, font, parseContext) { }

        /// <summary>
        /// C(f+s-1, s-1)·p^s·(1-p)^f. Example: f = 1, s = 2, p = 0.5 gives C(2,1)·0.25·0.5 = 0.25.
        /// </summary>
        static double NegativeBinomialTerm(int failures, int successes, double probability)
        {
            return Combin.CombinationValue(failures + successes - 1, successes - 1) * Math.Pow(probability, successes) * Math.Pow(1 - probability, failures);
        }
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Read order: probability, successes, then failures.
            object probabilityValue = tokens.EvaluateValue(context, options, cell);
            if (probabilityValue is TFlxFormulaErrorValue) return probabilityValue;
            double probability;
            if (!FormulaNode.TryConvertToDouble(probabilityValue, out probability)) return TFlxFormulaErrorValue.ErrValue;
            if (probability < 0 || probability > 1) return TFlxFormulaErrorValue.ErrNum;

            object successesValue = tokens.EvaluateValue(context, options, cell);
            if (successesValue is TFlxFormulaErrorValue) return successesValue;
            int successes;
            TFlxFormulaErrorValue error;
            if (!FormulaNode.TryConvertToInt(successesValue, out successes, out error)) return error;
            // At least one success is required, because successes - 1 is used as a combination
            // argument and a trial count.
            if (successes < 1) return TFlxFormulaErrorValue.ErrNum;

            object failuresValue = tokens.EvaluateValue(context, options, cell);
            if (failuresValue is TFlxFormulaErrorValue) return failuresValue;
            int failures;
            if (!FormulaNode.TryConvertToInt(failuresValue, out failures, out error)) return error;
            if (failures < 0) return TFlxFormulaErrorValue.ErrNum;

            // For large f+s-1, the same value is computed as the binomial probability of s-1
            // successes in f+s-1 trials, multiplied by p. That equals
            // C(f+s-1,s-1)·p^(s-1)·(1-p)^f·p, which is the term above.
            if (failures + successes - 1 >= 1030)
                return BinomialFunction.BinomialCdfSeries(successes - 1, failures + successes - 1, probability, false) * probability;

            return NegativeBinomialTerm(failures, successes, probability);
        }
    }
    /// <summary>
    /// Hypergeometric probability of drawing a given number of successes in a sample taken without
    /// replacement.
    /// </summary>
    internal sealed class HypergeometricFunction : NormalDistributionBase
    {
        internal HypergeometricFunction(int argCount, FontIndex font, ParseContext parseContext) : base(argCount, font, parseContext) { }

        /// <summary>
        /// Normalized-ratio series for the point probability only, since there is no cumulative
        /// mode. Its pivot is floor(K·n/N), with K population successes, n sample size and N
        /// population size.
        /// </summary>
        internal static double HypergeometricCdfSeries(int sampleSuccesses, int sampleSize, int populationSuccesses, int populationSize)
        {
            double total = 0;
            double selected = 0;
            const double epsilon = 1e-12;
            // Forming the product in long keeps populationSuccesses*sampleSize from overflowing
            // int before the division.
            int pivot = (int)((long)populationSuccesses * sampleSize / populationSize);
            total++;
            if (pivot == sampleSuccesses) selected++;

            double previous = 1;
            bool done = false;
            for (int k = pivot + 1; !done && k <= populationSuccesses; k++)
            {
                // P(k)/P(k-1) = (n-k+1)(K-k+1) / (k(N-n-K+k)), computed in double. The factor
                // (n-k+1) becomes 0 at k = n+1, which ends the walk even before k reaches K.
                double term = previous * ((double)sampleSize - k + 1) * ((double)populationSuccesses - k + 1) / ((double)k * (populationSize - sampleSize - populationSuccesses + k));
                total += term;
                if (k == sampleSuccesses) selected += term;
                if (term <= epsilon) done = true;
                previous = term;
            }

            previous = 1;
            done = false;
            for (int k = pivot - 1; !done && k >= 0; k--)
            {
                // P(k)/P(k+1) = (k+1)(N-n-K+k+1) / ((n-k)(K-k)).
                double term = previous * (k + 1) * ((double)populationSize - sampleSize - populationSuccesses + k + 1) / ((double)(sampleSize - k) * (populationSuccesses - k));
                total += term;
                if (k == sampleSuccesses) selected += term;
                if (term <= epsilon) done = true;
                previous = term;
            }

            return selected / total;
        }
        /// <summary>
        /// C(K,k)·C(N-K,n-k)/C(N,n). Example: N 10, K 4, n 3, k 1 gives 4·15/120 = 0.5.
        /// </summary>
        static double HypergeometricTerm(int sampleSuccesses, int sampleSize, int populationSuccesses, int populationSize)
        {
            return Combin.CombinationValue(populationSuccesses, sampleSuccesses) * Combin.CombinationValue(populationSize - populationSuccesses, sampleSize - sampleSuccesses) / Combin.CombinationValue(populationSize, sampleSize);
        }
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Read order: population size, population successes, sample size, then sample
            // successes.
            object populationSizeValue = tokens.EvaluateValue(context, options, cell);
            if (populationSizeValue is TFlxFormulaErrorValue) return populationSizeValue;
            int populationSize;
            TFlxFormulaErrorValue error;
            if (!FormulaNode.TryConvertToInt(populationSizeValue, out populationSize, out error)) return error;
            if (populationSize < 0) return TFlxFormulaErrorValue.ErrNum;

            object populationSuccessesValue = tokens.EvaluateValue(context, options, cell);
            if (populationSuccessesValue is TFlxFormulaErrorValue) return populationSuccessesValue;
            int populationSuccesses;
            if (!FormulaNode.TryConvertToInt(populationSuccessesValue, out populationSuccesses, out error)) return error;
            if (populationSuccesses < 0 || populationSuccesses > populationSize) return TFlxFormulaErrorValue.ErrNum;

            object sampleSizeValue = tokens.EvaluateValue(context, options, cell);
            if (sampleSizeValue is TFlxFormulaErrorValue) return sampleSizeValue;
            int sampleSize;
            if (!FormulaNode.TryConvertToInt(sampleSizeValue, out sampleSize, out error)) return error;
            if (sampleSize < 0 || sampleSize > populationSize) return TFlxFormulaErrorValue.ErrNum;

            object sampleSuccessesValue = tokens.EvaluateValue(context, options, cell);
            if (sampleSuccessesValue is TFlxFormulaErrorValue) return sampleSuccessesValue;
            int sampleSuccesses;
            if (!FormulaNode.TryConvertToInt(sampleSuccessesValue, out sampleSuccesses, out error)) return error;
            // k must lie in [max(0, n-N+K), min(n,K)]. A sample cannot hold more successes than
            // draws or than the population has, nor fewer than what remains after every failure is
            // drawn. Example: N 10, K 8, n 5 requires at least 3.
            if (sampleSuccesses < 0 || sampleSuccesses > Math.Min(sampleSize, populationSuccesses) || sampleSuccesses<Math.Max(0, sampleSize-populationSize+populationSuccesses)) return TFlxFormulaErrorValue.ErrNum;

            // A population of 1030 or more uses the ratio series instead of three combination
            // values.
            if (populationSize >= 1030)
                return HypergeometricCdfSeries(sampleSuccesses, sampleSize, populationSuccesses, populationSize);

            return HypergeometricTerm(sampleSuccesses, sampleSize, populationSuccesses, populationSize);
        }
    }
    /// <summary>
    /// Gamma distribution density or cumulative probability, plus the gamma-function helpers shared
    /// with GammaInverseFunction and LogGammaFunction.
    /// </summary>
    internal sealed class GammaDistributionFunction : NormalDistributionBase
    {
        internal GammaDistributionFunction(FontIndex font, ParseContext parseContext) : base(4, font, parseContext) { }

        /// <summary>
        /// Computes Γ(x). For |x| &gt; 33 it uses StirlingGamma, with a reflection step for
        /// negative x. Otherwise it moves x into [2,3) with Γ(x+1) = xΓ(x), collecting the factors
        /// in product, and multiplies by a rational approximation in x-2.
        /// </summary>
        internal static double GammaFunctionValue(double x)
        {
            double[] numerator = new double[]{0.0001601195224767528,0.001191351470065864,0.01042137975617616,0.04763678004571372,0.2074482276484360,0.4942148268014971,1.000000000000000};
            double[] denominator = new double[]{-0.00002315818733241201,0.0005396055804933034,-0.004456419138517973, 0.01181397852220604, 0.03582363986054987,
                                        -0.2345917957182433, 0.07143049170302730, 1.000000000000000};
            double absX = Math.Abs(x);
            if (absX > 33.0)
            {
                if (x < 0.0)
                {
                    double floorX = Math.Floor(absX);
                    // Negative integers are poles of Γ, so NaN is returned.
                    if (floorX == absX)
                        return double.NaN;
                    double fraction = absX - floorX;
                    if (fraction > 0.5)
                    {
                        floorX += 1.0;
                        fraction = absX - floorX;
                    }
                    // Reflection: the result is -π / (|x|·|sin(π·fraction)|·Γ(|x|)). A zero sine
                    // product returns positive infinity instead.
                    fraction = absX * Math.Sin(Math.PI * fraction);
                    if (fraction == 0.0)
                        return double.PositiveInfinity;
                    fraction = Math.Abs(fraction);
                    fraction = Math.PI / (fraction * StirlingGamma(absX));
                    return -fraction;
                }
                return StirlingGamma(x);
            }

            double product = 1.0;
            // Example: x = 5 steps down to 2, collecting 4·3·2 = 24, and x == 2 returns 24. x =
            // 4.5 collects 3.5·2.5 = 8.75 and multiplies it by the approximation at 2.5.
            while (x >= 3.0)
            {
                x--;
                product *= x;
            }

            // For negative x, the code divides by x and steps up until x ≥ 0. Within 1e-9 below
            // zero it stops and uses product/((1 + c·x)·x) with the constant in the code.
            while (x < 0.0)
            {
                if (x == 0.0)
                    return double.PositiveInfinity;
                if (x > -1e-9)
                    return (product / ((1.0 + 0.5772156649015329 * x) * x));
                product = product / x;
                x++;
            }

            // Same upward stepping for 0 < x < 2, with the same small-x shortcut below 1e-9.
            while (x < 2.0)
            {
                if (x == 0.0)
                    return double.PositiveInfinity;
                if (x < 1e-9)
                    return (product / ((1.0 + 0.5772156649015329 * x) * x));
                product /=  x;
                x++;
            }

            if ((x == 2.0) || (x == 3.0))
                return product;

            x = x - 2.0;
            // The approximation is the ratio of two polynomials in x-2; absX is reused to hold the
            // denominator's value.
            double num = NormalDistributionBase.EvaluatePolynomialDescending(numerator, x);
            absX = NormalDistributionBase.EvaluatePolynomialDescending(denominator, x);
            return product * num/absX;
        }

        /// <summary>
        /// Asymptotic Γ(x) for large x: a constant times x^(x-0.5)·e^-x times a correction 1 +
        /// P(1/x)/x.
        /// </summary>
        static double StirlingGamma(double x)
        {
            double[] coefficients = new double[]{7.873113957930937e-4,-2.295499616133781e-4,-2.681326178057812e-3,
                                    3.472222216054587e-3,8.333333333348220e-2};

            double w = 1.0/x;
            double y = Math.Exp(x);

            w = 1.0 + w * NormalDistributionBase.EvaluatePolynomialDescending(coefficients, w);

            // Above the cutoff, x^(x-0.5) is built as v·(v/e^x) with v = x^(x/2 - 1/4). Dividing
            // by e^x before the second multiplication avoids forming the full power on its own.
            if (x > 143.01608)
            {
                double v = Math.Pow(x, 0.5 * x - 0.25);
                y = v*(v/y);
            }
            else
                y = Math.Pow(x, x - 0.5) / y;

            y = 2.50662827463100050242 * y * w;
            return y;
        }

        /// <summary>
        /// Regularized lower incomplete gamma P(a,x), via the series Σ x^n/((a+1)…(a+n)). The
        /// prefix x^a·e^-x/Γ(a) is computed in log space through LogGamma. It returns 0 when either
        /// argument is ≤ 0.
        /// </summary>
        internal static double GammaLowerRegularized(double a, double x)
        {
            if (x <= 0.0 || a <= 0.0)
                return 0.0;

            // For x > 1 and x > a the complement of GammaUpperRegularized is used instead. The
            // upper routine hands back only when x < 1 or x < a, so the two never both delegate
            // for the same inputs and at most one hand-off happens.
            if (x > 1.0 && x > a)
                return 1.0 - GammaUpperRegularized(a, x);

            double prefix = a * Math.Log(x) - x - LogGamma(a);
            prefix = Math.Exp(prefix);

            double n = a;
            double term = 1.0;
            double sum = 1.0;
            double epsilon = NormalDistributionBase.MachineEpsilon();

            do
            {
                n += 1.0;
                term *= x / n;
                sum += term;
            }
            while ((term / sum) > epsilon);
            return sum * prefix / a;
        }

        /// <summary>
        /// Regularized upper incomplete gamma Q(a,x), via a continued fraction whose convergents
        /// pk/qk come from a three-term recurrence. It returns 1 when either argument is ≤ 0.
        /// </summary>
        public static double GammaUpperRegularized(double a, double x)
        {
            if (x <= 0.0 || a <= 0.0)
                return 1.0;
            if (x < 1.0 || x < a)
                return 1.0 - GammaLowerRegularized(a, x);

            double prefix = a * Math.Log(x) - x - LogGamma(a);
            prefix = Math.Exp(prefix);

            double y = 1.0 - a;
            double z = x + y + 1.0;
            double c = 0.0;
            double pkm2 = 1.0;
            double qkm2 = x;
            double pkm1 = x + 1.0;
            double qkm1 = z * x;
            double ratio = pkm1 / qkm1;
            double epsilon = NormalDistributionBase.MachineEpsilon();
            double change;
            // Each pass advances the recurrence and stops when the relative change of pk/qk
            // reaches epsilon. When qk is 0 the ratio is kept and change is set to 1, which forces
            // another pass.
            do
            {
                c++;
                y++;
                z += 2.0;
                double yc = y * c;
                double pk = pkm1 * z - pkm2 * yc;
                double qk = qkm1 * z - qkm2 * yc;

                double next;
                if (qk != 0.0)
                {
                    next = pk / qk;
                    change = Math.Abs((ratio - next) / next);
                    ratio = next;
                }
                else
                    change = 1;

                pkm2 = pkm1;
                pkm1 = pk;
                qkm2 = qkm1;
                qkm1 = qk;

                // The recurrence is linear, so scaling all four state values by the same factor
                // leaves pk/qk unchanged while keeping the values finite.
                if (Math.Abs(pk) > 4.503599627370496e+15)
                {
                    pkm2 *= 2.220446049250313e-16;
                    pkm1 *= 2.220446049250313e-16;
                    qkm2 *= 2.220446049250313e-16;
                    qkm1 *= 2.220446049250313e-16;
                }
            }
            while (change > epsilon);
            return ratio * prefix;
        }

        /// <summary>
        /// Returns log|Γ(x)| in three regimes: reflection below -34, reduction into [2,3) below 13,
        /// and the Stirling series above that.
        /// </summary>
        public static double LogGamma(double x)
        {
            double[] stirlingCoefficients = new double[]{8.116141674705085e-4, -5.950619042843014e-4, 7.936503404577169e-4, -2.777777777300997e-3, 8.333333333333319e-2};

            double[] numerator = new double[]{-1378.251525691209,-38801.63151346378,-331612.9927388712, -1162370.974927623, -1721737.008208397,-853555.6642457654};

            double[] denominator = new double[]{-351.8157014365235, -17064.21066518811, -220528.5905538544, -1139334.443679825, -2532523.071775829, -2018891.414335328};
            double negX;
            double logGammaNegX;
            double result;
            double fraction;

            // Reflection in logs: log π - log(|x|·sin(π·fraction)) - logΓ(|x|). Integers are poles
            // and return positive infinity.
            if (x < -34.0)
            {
                negX = -x;
                logGammaNegX = LogGamma(negX);
                result = Math.Floor(negX);
                if (result == negX)
                    return double.PositiveInfinity;
                fraction = negX - result;
                if (fraction > 0.5)
                {
                    result += 1.0;
                    fraction = result - negX;
                }
                fraction = negX * Math.Sin(Math.PI * fraction);
                if (fraction == 0.0)
                    return double.PositiveInfinity;
                fraction = Math.Log(Math.PI) - Math.Log(fraction) - logGammaNegX;
                return fraction;
            }

            double product;
            // Reduction into [2,3) as in GammaFunctionValue. The product's sign is dropped so that
            // a negative Γ value still has a log.
            if (x < 13.0)
            {
                product = 1.0;

                while (x >= 3.0)
                {
                    x--;
                    product *= x;
                }

                while (x < 2.0)
                {
                    product = product/x;

                    // When stepping reaches 0 or a negative integer, the division gives an
                    // infinite product, which is returned directly.
                    if (double.IsInfinity(product))
                        return product;
                    x++;
                }

                if (product < 0.0)
                    product = -product;
                if (x == 2.0)
                    return Math.Log(product);
                x -= 2.0;
                // Rational approximation of log Γ on [2,3) in x-2, added to the log of the
                // collected factors.
                result = x * NormalDistributionBase.EvaluatePolynomialDescending(numerator, x) / NormalDistributionBase.EvaluatePolynomialPlusPower(denominator, x);
                return Math.Log(product) + result;
            }

            // Stirling form (x - 0.5)·ln x - x + ln√(2π). The 1/x² correction is skipped above 1e8
            // and cut to three terms from 1000 upward.
            result = (x - 0.5) * Math.Log(x) - x + Math.Log(Math.Sqrt(2.0 * Math.PI));
            if (x > 1e+08)
                return result;

            double inverseSquare = 1.0 / (x * x);
            if (x >= 1000.0)
            {
                result += (((7.936507936507937e-4 * inverseSquare - 2.777777777777778e-3) * inverseSquare + 0.08333333333333333) / x);
            }
            else
            {
                result += NormalDistributionBase.EvaluatePolynomialDescending(stirlingCoefficients, inverseSquare) / x;
                return result;
            }
            return result;
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Read order: cumulative flag, beta, alpha, then x; beta acts as the scale, so x is
            // divided by it.
            object cumulativeValue = tokens.EvaluateValue(context, options, cell);
            if (cumulativeValue is TFlxFormulaErrorValue) return cumulativeValue;
            bool cumulative;
            if (!FormulaNode.TryConvertToBoolean(cumulativeValue, out cumulative)) return TFlxFormulaErrorValue.ErrValue;

            object betaValue= tokens.EvaluateValue(context, options, cell);
            if (betaValue is TFlxFormulaErrorValue) return betaValue;
            double beta;
            if (!FormulaNode.TryConvertToDouble(betaValue, out beta)) return TFlxFormulaErrorValue.ErrValue;
            if (beta <= 0)return TFlxFormulaErrorValue.ErrNum;

            object alphaValue = tokens.EvaluateValue(context, options, cell);
            if (alphaValue is TFlxFormulaErrorValue) return alphaValue;
            double alpha;
            if (!FormulaNode.TryConvertToDouble(alphaValue, out alpha)) return TFlxFormulaErrorValue.ErrValue;
            if (alpha <= 0) return TFlxFormulaErrorValue.ErrNum;

            object xValue = tokens.EvaluateValue(context, options, cell);
            if (xValue is TFlxFormulaErrorValue) return xValue;
            double x;
            if (!FormulaNode.TryConvertToDouble(xValue, out x)) return TFlxFormulaErrorValue.ErrValue;
            if (x < 0) return TFlxFormulaErrorValue.ErrNum;

            double cdf;
            if (cumulative)
            {
                // Example: alpha 2, beta 1, x 1 gives P(2,1) = 1 - 2e^-1 ≈ 0.2642.
                cdf = GammaLowerRegularized(alpha, x / beta);
                if (double.IsInfinity(cdf) || double.IsNaN(cdf)) return TFlxFormulaErrorValue.ErrNum;

                return cdf;
            }

            // Density x^(α-1)·e^(-x/β)/β^α/Γ(α). Example: alpha 2, beta 1, x 1 gives e^-1 ≈
            // 0.3679. Non-finite results, such as x = 0 with alpha < 1, become ErrNum.
            double density = Math.Pow(x, alpha - 1) * Math.Exp(-x / beta) / Math.Pow(beta, alpha) / GammaFunctionValue(alpha);
            if (double.IsInfinity(density) || double.IsNaN(density)) return TFlxFormulaErrorValue.ErrNum;

            return density;
        }
    }
    internal sealed class GammaInverseFunction : NormalDistributionBase
    {
        internal GammaInverseFunction(FontIndex font, ParseContext parseContext) : base(3, font, parseContext) { }

        /// <summary>
        /// Finds x with P(alpha, x/beta) = probability using Newton steps kept inside a bracket
        /// [lowerX, upperX]. The CDF values at the bracket ends, lowerY and upperY, are tracked as
        /// well.
        /// </summary>
        internal static double GammaQuantile(double alpha, double probability, double beta)
        {
            double lowerX = 0;
            double lowerY = 0;
            double upperX = double.MaxValue;
            double upperY = 1;
            double epsilon = NormalDistributionBase.MachineEpsilon();
            const double tolerance = 0.00000000000001;
            // Starting guess x = alpha·beta·(1 - d - z·√d)³, where d = 1/(9·alpha) and z is the
            // standard-normal quantile of probability. Example: alpha 1 gives d = 1/9.
            double d = 1 / (9 * alpha);
            double y = 1 - d - ComputeInverseStandardNormal(probability) * Math.Sqrt(d);
            double x = alpha * y * y * y * beta;
            double logGammaAlpha = GammaDistributionFunction.LogGamma(alpha);
            for (int iteration = 0; iteration < 100; iteration++)
            {
                // If a guess falls outside the bracket and no upper bound is known yet, trialX
                // grows from lowerX+1 by a factor of (1+growth). growth doubles each round (1/16,
                // 1/8, …) and lowerX rises until the CDF reaches probability, after which the
                // bracket is bisected.
                if (x <= lowerX || x >= upperX)
                {
                    if (upperX == double.MaxValue)
                    {
                        double growth = 1.0 / 16.0;
                        double trialX = lowerX + 1.0;
                        double trialY = probability - 1;
                        while (trialY < probability)
                        {
                            trialY = GammaDistributionFunction.GammaLowerRegularized(alpha, trialX / beta);
                            if (trialY < probability)
                            {
                                lowerX = trialX;
                                trialX = (1.0 + growth) * trialX;
                                growth += growth;
                            }
                        }
                        upperX = trialX;
                    }
                    x = (lowerX + upperX) / 2.0;
                }
                // A guess equal to a bracket end means the bracket has closed on x.
                if (x == lowerX || x == upperX)
                    return x;

                y = GammaDistributionFunction.GammaLowerRegularized(alpha, x / beta);
                // The search accepts x once the CDF matches probability to a relative 1e-14.
                if (Math.Abs((y - probability) / probability) < tolerance)
                    return x;

                // A CDF value outside those at the bracket ends stops the search with NaN, which
                // Evaluate reports as ErrNum.
                if (y < lowerY || y > upperY)
                    return double.NaN;

                if (y < probability)
                {
                    lowerX = x;
                    lowerY = y;
                }
                else
                {
                    upperX = x;
                    upperY = y;
                }

                // d is the log of the density at x/beta, so the step (y - p)·beta/(-e^d) is the
                // Newton step in x. When d is at or below the cutoff, the step is replaced by
                // bisection.
                d = (alpha - 1) * Math.Log(x / beta) - x / beta - logGammaAlpha;
                if (d > -709.782712893384)
                {
                    d = -Math.Exp(d);
                    double step = ((y - probability) / d) * beta;
                    // A step negligible relative to x means Newton has converged.
                    if (Math.Abs(step / x) < epsilon)
                        return x;
                    x += step;
                }
                else
                    x = (lowerX + upperX) / 2.0;
            }
            // After 100 iterations without convergence, NaN is returned, which the caller turns
            // into ErrNum.
            return double.NaN;
        }
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Read order: beta, alpha, then probability. Unlike the normal inverses, probability
            // here uses the closed interval [0,1].
            object betaValue = tokens.EvaluateValue(context, options, cell);
            if (betaValue is TFlxFormulaErrorValue) return betaValue;
            double beta;
            if (!FormulaNode.TryConvertToDouble(betaValue, out beta)) return TFlxFormulaErrorValue.ErrValue;
            if (beta <= 0) return TFlxFormulaErrorValue.ErrNum;

            object alphaValue = tokens.EvaluateValue(context, options, cell);
            if (alphaValue is TFlxFormulaErrorValue) return alphaValue;
            double alpha;
            if (!FormulaNode.TryConvertToDouble(alphaValue, out alpha)) return TFlxFormulaErrorValue.ErrValue;
            if (alpha <= 0) return TFlxFormulaErrorValue.ErrNum;

            object probabilityValue = tokens.EvaluateValue(context, options, cell);
            if (probabilityValue is TFlxFormulaErrorValue) return probabilityValue;
            double probability;
            if (!FormulaNode.TryConvertToDouble(probabilityValue, out probability)) return TFlxFormulaErrorValue.ErrValue;
            if (probability < 0 || probability > 1) return TFlxFormulaErrorValue.ErrNum;

            double quantile = GammaQuantile(alpha, probability, beta);
            if (double.IsInfinity(quantile) || double.IsNaN(quantile)) return TFlxFormulaErrorValue.ErrNum;

            return quantile;
        }
    }

    /// <summary>
    /// Log of the gamma function for positive numbers. Zero and negative inputs are rejected with
    /// ErrNum before LogGamma is called, so its reflection and pole branches are never reached from
    /// here.
    /// </summary>
    internal sealed class LogGammaFunction : SingleNumberFunction
    {
        internal LogGammaFunction(FontIndex font, ParseContext parseContext) : base(font, parseContext) { }
        protected override object Calc(double x)
        {
            if (x <= 0) return TFlxFormulaErrorValue.ErrNum;
            return GammaDistributionFunction.LogGamma(x);
        }
    }
}
