/*
 * Implements time-value-of-money worksheet functions: present and future value, net present value,
 * internal and modified internal rate of return, period count, payment, and the interest and
 * principal parts of a payment. Each Evaluate reads its arguments from the token list, last
 * argument first. It then hands plain doubles to a static Compute or Solve method, which the other
 * functions reuse. Interest payment builds on payment and future value, principal payment on
 * payment and interest payment, and the modified rate on two net present value passes. Argument or
 * cell errors are returned as the result rather than thrown.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	internal sealed class PresentValueFunction : BondBase
	{
		internal PresentValueFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double rate, nper, pmt, fv;
			int type;
			// A non-null result from ReadBondInputs is an argument error and is returned directly;
			// the period output is discarded here.
			object ret = ReadBondInputs(tokens, context, options, cell, false, out rate, out _, out nper, out pmt, out fv, out type);
			if (ret != null) return ret;

			return ComputePresentValue(rate, nper, pmt, fv, type);
		}

		internal static object ComputePresentValue(double rate, double nper, double pmt, double fv, int type)
		{
			// At zero rate there is no discounting, so the value is the negated sum of the future
			// value and all payments.
			if (rate == 0.0)
				return(-fv - pmt * nper);

			double ptype = 1.0;
			// A non-zero type scales each payment by one extra period of interest.
			if (type != 0)
				ptype += rate;

			double powPy = Math.Pow(1 + rate, nper);

			// Example: rate 0.1, nper 2, pmt -100, fv 0, type 0 gives powPy 1.21 and (100 * 0.21 /
			// 0.1) / 1.21 ≈ 173.55.
			return(-fv - pmt * ptype * (powPy - 1) / rate) / powPy;
		}
	}

	internal sealed class FutureValueFunction : BondBase
	{
		internal FutureValueFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double rate, nper, pmt, pv;
			int type;
			object ret = ReadBondInputs(tokens, context, options, cell, false, out rate, out _, out nper, out pmt, out pv, out type);
			if (ret != null) return ret;

			return ComputeFutureValue(rate, nper, pmt, pv, type);
		}

		internal static object ComputeFutureValue(double rate, double nper, double pmt, double pv, int type)
		{
			if (rate == 0.0)
				return(-pv - pmt * nper);

			double ptype = 1.0;
			if (type != 0)
				ptype += rate;

			double powPy = Math.Pow(1 + rate, nper);

			// Example: rate 0.1, nper 2, pmt -100, pv 0, type 0 gives -(-100 / 0.1 * 0.21) = 210.
			return -(pv * powPy) - ptype * pmt / rate * (powPy - 1);
		}
	}

    internal sealed class NetPresentValueFunction : BondBase
	{
		internal NetPresentValueFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Arguments arrive last-first, so the loop fills vals from the end, and the rate, the
			// first argument, is read after every value argument.
			var vals = new object[argumentCount - 1];
			int i;
			for (i = argumentCount - 1; i > 0; i--)
			{
				vals[i - 1] = GetValues(tokens, context, options, cell);
				if (vals[i - 1] is TFlxFormulaErrorValue) return vals[i - 1];
			}

			object oRate = tokens.EvaluateValue(context, options, cell);
			if (oRate is TFlxFormulaErrorValue) return oRate;

			double rate;
			if (!FormulaNode.TryConvertToDouble(oRate, out rate)) return TFlxFormulaErrorValue.ErrValue;

		    return ComputeNetPresentValue(context.Workbook, rate, vals, options, cell, SortOrder.Npv, out _);
		}

		/// <summary>
		/// Returns an error, an array constant or the referenced areas; AccumulateValue tells these
		/// apart by their type.
		/// </summary>
		internal static object GetValues(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			AreaCollection ret;
			object[,] arrRet;
			TFlxFormulaErrorValue err = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out ret, out arrRet, TFlxFormulaErrorValue.ErrValue, true);
			if (err != TFlxFormulaErrorValue.fecignore) return err;

			if (arrRet != null) return arrRet;
		    return ret.IsInvalid() ? TFlxFormulaErrorValue.ErrValue : ret;
		}

        internal static object ComputeNetPresentValue(ExcelFile xls, double rate, object[] data, EvalOptions options, CellInfo cellInfo, SortOrder npvMode, out long count)
		{
			count = 0;

			// A rate of -1 would make the discount factor 1 + rate zero.
			if (rate == -1) return TFlxFormulaErrorValue.ErrDiv0;

			double acum = 0;
			// The factor starts at 1 + rate, so the first value is already discounted one period.
			// Rate 0.1 with values 110 and 121 gives 110 / 1.1 + 121 / 1.21 = 200.
			double ptype = 1.0 + rate;

			for (int i = 0; i < data.Length; i++)
			{
				object ret = AccumulateValue(xls, data[i], rate, ref acum, ref ptype, ref count, options, cellInfo, npvMode);
				if (ret != null) return ret;
			}

			// count includes every numeric value seen, even those the mode leaves out of the sum;
			// with none at all the result is ErrValue.
			if (count <= 0) return TFlxFormulaErrorValue.ErrValue;

			return acum;
		}

		private static object AccumulateValue(ExcelFile xls, object value, double rate, ref double acum, ref double ptype, ref long count, EvalOptions options, CellInfo cellInfo, SortOrder npvMode)
		{
			object[,] arrVal = value as object[,];
			if (arrVal != null)
			{
				for (int rec = 0; rec < arrVal.GetLength(0); rec++)
				{
					for (int col = 0; col < arrVal.GetLength(1); col++)
					{
						// An error inside an array stops the whole calculation; entries that are
						// not doubles are skipped and take no period.
						if (arrVal[rec, col] is TFlxFormulaErrorValue) return arrVal[rec, col];
						if (arrVal[rec, col] is double) AddCashFlow((double)arrVal[rec, col], rate, ref acum, ref ptype, ref count, npvMode);
					}
				}
			}
			else
			{
				var refVal = value as AreaCollection;
				if (refVal != null)
				{
					// Areas are walked from the highest index down, which decides which cells
					// receive the earliest discount periods.
					for (int i = refVal.Count - 1; i >= 0; i--)
					{
						object ret = AccumulateAreas(xls, refVal[i], rate, ref acum, ref ptype, ref count, options, cellInfo, npvMode);
						if (ret != null) return ret;
					}
				}
				else
				{
					double d;
					// A single value that cannot become a double is ignored rather than reported.
					if (FormulaNode.TryConvertToDouble(value, out d))
						AddCashFlow(d, rate, ref acum, ref ptype, ref count, npvMode);
				}
			}
			return null;
		}

		private static object AccumulateAreas(ExcelFile xls, global::CellReference[] areas, double rate, ref double acum, ref double ptype, ref long count, EvalOptions options, CellInfo cellInfo, SortOrder npvMode)
		{
			// Each area is one or two corner references. Any other count gives ErrValue, a null
			// corner gives ErrNA, and corners on different workbooks or sheets give ErrRef.
			if (areas.Length < 1 || areas.Length > 2) return TFlxFormulaErrorValue.ErrValue;
			global::CellReference area1 = areas[0];
			global::CellReference area2 = area1;
			if (areas.Length > 1) area2 = areas[1];
			if (area1 == null || area2 == null) return TFlxFormulaErrorValue.ErrNA;
			if (!ReferenceEquals(area1.Workbook, area2.Workbook) || area1.Sheet != area2.Sheet) return TFlxFormulaErrorValue.ErrRef;

			// Min and max normalize the corners, so the rectangle is the same whichever corner
			// comes first; cells are visited row by row.
			int minRow = Math.Min(area1.Row, area2.Row);
			int minCol = Math.Min(area1.Col, area2.Col);
			int maxRow = Math.Max(area1.Row, area2.Row);
			int maxCol = Math.Max(area1.Col, area2.Col);

			for (int row = minRow; row <= maxRow; row++)
				for (int col = minCol; col <= maxCol; col++)
				{
					object value = FormulaNode.ConvertToAllowedObject(area1.Workbook.EvaluateCell(area1.Sheet, row, col, options, cellInfo));
					if (value is TFlxFormulaErrorValue) return value;
					if (value is double) AddCashFlow((double)value, rate, ref acum, ref ptype, ref count, npvMode);
				}

			return null;
		}

		private static void AddCashFlow(double d, double rate, ref double acum, ref double ptype, ref long count, SortOrder npvMode)
		{
            // Npv adds every value, NpvNoZeros adds only values at or below zero, and
            // NpvNoPositiveNumbers adds only values at or above zero.
            if ((npvMode == SortOrder.NpvNoZeros && d <= 0) || (npvMode == SortOrder.Npv || (npvMode == SortOrder.NpvNoPositiveNumbers && d >= 0))) acum = acum + (d / ptype);

			// The factor and count advance for every value, added or not, so a skipped value still
			// occupies its period.
			ptype = ptype * (1.0 + rate);
			count = count + 1;
		}
	}

    internal sealed class InternalRateOfReturnFunction : BondBase
    {
        internal InternalRateOfReturnFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
        {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Starting rate when the optional second argument is absent; that argument is read
            // first because arguments arrive last-first.
            double guess = 0.1;

            if (argumentCount > 1)
            {
                object o = tokens.EvaluateValue(context, options, cell);
                if (o is TFlxFormulaErrorValue) return o;

                if (!FormulaNode.TryConvertToDouble(o, out guess)) return TFlxFormulaErrorValue.ErrValue;
            }

            // A guess at or below -1 would make 1 + rate non-positive.
            if (guess <= -1) return TFlxFormulaErrorValue.ErrValue;

            double[] val;
            object ret = GetValues(tokens, context, out val, options, cell);
            if (ret != null) return ret;

            // At least two numeric values are needed to solve for a rate.
            if (val == null || val.Length < 2) return TFlxFormulaErrorValue.ErrNum;

            return SolveInternalRate(guess, val, options, cell);
        }

        private static object GetValues(ParsedTokens tokens, EvalContext context, out double[] val, EvalOptions options, CellInfo cellInfo)
        {
            val = null;
            AreaCollection arrRef;
            object[,] arrVal;
            TFlxFormulaErrorValue err = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out arrRef, out arrVal, TFlxFormulaErrorValue.ErrValue, true);
            if (err != TFlxFormulaErrorValue.fecignore) return err;

            // Array constants and references are flattened into one list of doubles, skipping
            // non-numeric entries and returning the first error found.
            if (arrVal != null)
            {
                object ret1 = CollectValues(arrVal, out val);
                if (ret1 != null) return ret1;
                return null;
            }

            if (arrRef.IsInvalid()) return TFlxFormulaErrorValue.ErrValue;

            double[] v;
            object ret = CollectValues(context.Workbook, arrRef, out v, options, cellInfo);
            if (ret != null) return ret;
            val = v;

            return null;
        }

        internal static object SolveInternalRate(double guess, double[] values, EvalOptions options, CellInfo cellInfo)
        {
            const int maxIterations = 150;
    	    const double tol1 = 0.000000001;
            const double tol2 = 0.00001;

            // The threshold on the NPV scales with the largest absolute value: a largest value of
            // 1000 gives tol 0.000001.
            double maxValue = MaxAbsolute(values);
            if (values.Length <= 1) return TFlxFormulaErrorValue.ErrNum;

            double tol = maxValue * tol1;

            double x0 = guess;
            double y0 = NetPresentValueAt(values, x0);
            // The second secant point lies 0.00001 from the guess, above it when the NPV is
            // positive and below it otherwise.
            double x1 = y0 > 0 ? x0 + tol2 : x0 - tol2;
            if (x1 <= -1.0) return TFlxFormulaErrorValue.ErrNum;

            double y1 = NetPresentValueAt(values, x1);
  
            //Secant method             
            for (int i = 0; i < maxIterations; i++)
            {
                // Equal NPVs would make the secant step divide by zero, so x0 is nudged away from
                // x1 once; if they are still equal, the function is flat there. All-zero values
                // always end here with ErrDiv0.
                if (y1 == y0)
                {
                    if (x1 > x0) x0 -= tol2;
                    else x0 += tol2;

                    y0 = NetPresentValueAt(values, x0);
                    if (y1 == y0) return TFlxFormulaErrorValue.ErrDiv0; //we are in a flat zone. Can't continue. 
                }

                // Secant step: the line through (x0, y0) and (x1, y1) crosses zero at the new x0.
                x0 = x1 - (x1 - x0) * y1 / (y1 - y0);

                // A step to -1 or below, where 1 + x is not positive, is replaced by the midpoint
                // between x1 and -1.
                if (x0 <= -1.0)
                    x0 = (x1 - 1.0) * 0.5;

                y0 = NetPresentValueAt(values, x0);

                double d = Math.Abs(x1 - x0);

                // Both the NPV and the last step must be small; the step limit is 0.0000001.
                if (Math.Abs(y0) < tol && d < tol2*0.01)
                {
                    return x0;
                }

                //swap
                double t = y0;
                // After the swap, x1 holds the newest estimate and x0 the previous one, ready for
                // the next step.
                y0 = y1; 
                y1 = t;

                t = x0;
                x0 = x1;
                x1 = t;
            }

            // No convergence within 150 steps gives ErrNum.
            return TFlxFormulaErrorValue.ErrNum;
        }

        private static double MaxAbsolute(double[] a)
        {
            double ret = 0;
            for (int i = 0; i < a.Length; i++)
                if (Math.Abs(a[i]) > ret) ret = Math.Abs(a[i]);
            return ret;
        }

        private static double NetPresentValueAt(double[] values, Double x)
        {
            int start = 0;
            // Leading zeros are skipped so the first non-zero value sits at period 0. For x > -1
            // this only multiplies the sum by a positive factor, so the roots do not change.
            for (; start < values.Length && values[start] == 0; start++)
            {
            }

            double ret = 0;
            double den = 1 + x;
            // Horner's scheme from the last value divides the running total by 1 + x at each step.
            // Example: values -100 and 110 at x 0.1 give 110 / 1.1 - 100 = 0, so their rate is
            // 0.1.
            for (int i = values.Length - 1; i >= start; i--)
            {
                ret = ret / den + values[i];
            }

            return ret;
        }

        private static object CollectValues(object[,] arr, out double[] values)
        {
            values = null;
            var accum = new System.Collections.Generic.List<double>();
            for (int rec = 0; rec < arr.GetLength(0); rec++)
            {
                for (int col = 0; col < arr.GetLength(1); col++)
                {
                    if (arr[rec, col] is TFlxFormulaErrorValue) return arr[rec, col];
                    if (arr[rec, col] is double) accum.Add((double)arr[rec, col]);
                }
            }

            values = accum.ToArray();
            return null;
        }

        private static object CollectValues(ExcelFile xls, AreaCollection areas, out double[] values, EvalOptions options, CellInfo cellInfo)
        {
            values = null;
            var acum = new DoubleList();
            // Areas are walked from the highest index down, in the same order as the net present
            // value accumulation.
            for (int i = areas.Count - 1; i >= 0; i--)
            {
                object ret = CollectAreaValues(xls, areas[i], acum, options, cellInfo);
                if (ret != null) return ret;
            }
            values = acum.ToArray();
            return null;
        }

        private static object CollectAreaValues(ExcelFile xls, global::CellReference[] areas, DoubleList acum, EvalOptions options, CellInfo cellInfo)
        {
            // Corners are checked and normalized exactly as in AccumulateAreas: one or two
            // corners, same workbook and sheet.
            if (areas.Length < 1 || areas.Length > 2) return TFlxFormulaErrorValue.ErrValue;
            global::CellReference area1 = areas[0];
            global::CellReference area2 = area1;
            if (areas.Length > 1) area2 = areas[1];
            if (area1 == null || area2 == null) return TFlxFormulaErrorValue.ErrNA;
            if (!ReferenceEquals(area1.Workbook, area2.Workbook) || area1.Sheet != area2.Sheet) return TFlxFormulaErrorValue.ErrRef;

            int minRow = Math.Min(area1.Row, area2.Row);
            int minCol = Math.Min(area1.Col, area2.Col);
            int maxRow = Math.Max(area1.Row, area2.Row);
            int maxCol = Math.Max(area1.Col, area2.Col);

            for (int row = minRow; row <= maxRow; row++)
                for (int col = minCol; col <= maxCol; col++)
                {
                    object value = FormulaNode.ConvertToAllowedObject(area1.Workbook.EvaluateCell(area1.Sheet, row, col, options, cellInfo));
                    if (value is TFlxFormulaErrorValue) return value;
                    if (value is double) acum.Add((double)value);
                }

            return null;
        }
    }

    internal sealed class ModifiedInternalRateOfReturnFunction : BondBase
	{
		internal ModifiedInternalRateOfReturnFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// The reinvestment rate is the last argument, so it is read first, then the finance
			// rate, then the values.
			object oReinvestRate = tokens.EvaluateValue(context, options, cell);
			if (oReinvestRate is TFlxFormulaErrorValue) return oReinvestRate;

			double reinvestRate;
			if (!FormulaNode.TryConvertToDouble(oReinvestRate, out reinvestRate)) return TFlxFormulaErrorValue.ErrValue;

			object oFinanceRate = tokens.EvaluateValue(context, options, cell);
			if (oFinanceRate is TFlxFormulaErrorValue) return oFinanceRate;

			double financeRate;
			if (!FormulaNode.TryConvertToDouble(oFinanceRate, out financeRate)) return TFlxFormulaErrorValue.ErrValue;

			var vals = new object[1];
            vals[0] = NetPresentValueFunction.GetValues(tokens, context, options, cell); 
			if (vals[0] is TFlxFormulaErrorValue) return vals[0];

		    return ComputeModifiedRate(context.Workbook, financeRate, reinvestRate, vals, options, cell);
		}


        internal static object ComputeModifiedRate(ExcelFile xls, double financeRate, double reinvestRate, object[] data, EvalOptions options, CellInfo cellInfo)
		{
		    long npository;
		    // This pass at financeRate adds only values at or below zero. npository receives the
		    // count of all numeric values, which is n in the formula below.
		    object ret1 = NetPresentValueFunction.ComputeNetPresentValue(xls, financeRate, data, options, cellInfo, SortOrder.NpvNoZeros, out npository);
			if (ret1 is TFlxFormulaErrorValue) return ret1;

			if (!(ret1 is double)) return TFlxFormulaErrorValue.ErrNum;

			double npv = (double)ret1;

			long npvz;
		    // This pass at reinvestRate adds only values at or above zero.
		    object retz = NetPresentValueFunction.ComputeNetPresentValue(xls, reinvestRate, data, options, cellInfo, SortOrder.NpvNoPositiveNumbers, out npvz);

		    // A zero count from either pass gives ErrDiv0 and differing counts give ErrNA; both
		    // checks run before the second pass's error is examined.
		    if (npvz == 0 || npository == 0) return TFlxFormulaErrorValue.ErrDiv0;
			if (npvz != npository) return TFlxFormulaErrorValue.ErrNA;

			if (retz is TFlxFormulaErrorValue) return retz;
			if (!(retz is double)) return TFlxFormulaErrorValue.ErrNum;

			double npvz1 = (double)retz;

		    // Each pass discounts its first value one period. Multiplying by (1 + reinvestRate)^n
		    // therefore carries the positive flows to the last period, and multiplying by (1 +
		    // financeRate) brings the negative flows back to period 0.
		    double top = -npvz1*Math.Pow(1 + reinvestRate, npository);
			double bottom = npv*(1+financeRate);

			if (bottom == 0) return TFlxFormulaErrorValue.ErrDiv0;

			// Example: values -100 and 121 with both rates 0.1 give top -121 and bottom -100, so
			// the result is 1.21^(1/1) - 1 = 0.21.
			return Math.Pow(top / bottom, 1.0 / (npository - 1)) - 1.0;
		}
	}

	internal sealed class NperFunction : BondBase
	{
		internal NperFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double rate, nper, pmt, fv;
			int type;
			object ret = ReadBondInputs(tokens, context, options, cell, false, out rate, out _, out nper, out pmt, out fv, out type);
			if (ret != null) return ret;
			// A rate at or below -1 would leave the logarithm of 1 + rate undefined.
			if (rate <= -1) return TFlxFormulaErrorValue.ErrNum;

			return ComputeNper(rate, nper, pmt, fv, type);
		}

		internal static object ComputeNper(double rate, double nper, double pmt, double fv, int type)
		{
			// At zero rate the result is (-pmt - fv) / nper, and an nper of 0 gives ErrDiv0.
			if (rate == 0.0)
			{
				if (nper == 0.0) return TFlxFormulaErrorValue.ErrDiv0;
				return (-pmt - fv) / nper;
			}

			double pmtpf = type != 0 ? (nper * (rate + 1) / rate) : (nper / rate);
			double num = -fv + pmtpf;
			double den = pmt + pmtpf;

			// The logarithms need positive operands. When both are negative their signs are
			// flipped, which keeps the ratio; mixed signs or a zero give ErrNum.
			if (num < 0 && den < 0)
			{
				num = -num;
				den = -den;
			}
			else if (den <= 0 || num <= 0)
				return TFlxFormulaErrorValue.ErrNum;

			// Example: rate 0.1, type 0, nper -110, pmt 100, fv 0 give pmtpf -1100, num -1100 and
			// den -1000, so log(1.1) / log(1.1) = 1.
			return (Math.Log(num) - Math.Log(den)) / Math.Log(1 + rate);
		}
	}

	internal sealed class PaymentFunction : BondBase
	{
		internal PaymentFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double rate, nper, pv, fv;
			int type;
			object ret = ReadBondInputs(tokens, context, options, cell, false, out rate, out _, out nper, out pv, out fv, out type);
			if (ret != null) return ret;
			// ComputePayment divides by nper when the rate is zero, so a zero count is rejected
			// here.
			if (nper == 0) return TFlxFormulaErrorValue.ErrDiv0;
            
		    return ComputePayment(rate, nper, pv, fv, type);
		}

		internal static object ComputePayment(double rate, double nper, double pv, double fv, int type)
		{
			if (rate == 0.0)
				return -(fv + pv) / nper;

			double ptype = 1.0;
			if (type != 0)
				ptype += rate;

			double powPy = Math.Pow(1 + rate, nper);

			// Example: rate 0.1, nper 2, pv 173.55, fv 0, type 0 gives -(1.21 * 173.55) / 0.21 *
			// 0.1 ≈ -100, the inverse of the present value example.
			return -(fv + powPy * pv) / ptype / (powPy - 1) * rate;
		}
	}

    internal sealed class InterestPaymentFunction : BondBase
	{
		internal InterestPaymentFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double rate, per, nper, pv, fv;
			int type;
			object ret = ReadBondInputs(tokens, context, options, cell, true, out rate, out per, out nper, out pv, out fv, out type);
			if (ret != null) return ret;

		    return ComputeInterestPayment(rate, per, nper, pv, fv, type);
		}

		internal static object ComputeInterestPayment(double rate, double per, double nper, double pv, double fv, int type)
		{
   			// With a non-zero type and per 1, the result is 0 without further work.
   			if  ((type != 0) && (per == 1)) return 0;
   			
			object oPmt = PaymentFunction.ComputePayment(rate, nper, pv, fv, type);
			if (!(oPmt is double)) return oPmt;
			
			double pmt = (double)oPmt;
		    // With a non-zero type, the first payment is folded into the starting balance and the
		    // balance is taken one period earlier.
		    if (type != 0) pv += pmt;

		    double perOffset = type == 0 ? 1 : 2;
		    // Interest for period per is the rate times the balance carried to the start of that
		    // period. Example: rate 0.1, per 1, nper 2, pv 173.55, type 0 gives pmt -100, balance
		    // -173.55 and interest ≈ -17.36.
		    object oFv = FutureValueFunction.ComputeFutureValue(rate, per - perOffset, pmt, pv, 0);

		    if (!(oFv is double)) return oFv;

		    return rate*(double) oFv;
		}
	}

	internal sealed class PrincipalPaymentFunction : BondBase
	{
		internal PrincipalPaymentFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double rate, per, nper, pv, fv;
			int type;

			object oRet = ReadBondInputs(tokens, context, options, cell, true, out rate, out per, out nper, out pv, out fv, out type);
			if (oRet != null) return oRet;

		    return ComputePrincipalPayment(rate, per, nper, pv, fv, type);
		}

		private static object ComputePrincipalPayment(double rate, double per, double nper, double pv, double fv, int type)
		{
            // Both parts pass through ConvertToAllowedObject, and any non-double result, such as
            // an error, is returned as it is.
            object oppmt = FormulaNode.ConvertToAllowedObject(PaymentFunction.ComputePayment(rate, nper, pv, fv, type));
            if (!(oppmt is double)) return oppmt;
            
		    double ppmt = (double)oppmt;

            object oipmt = FormulaNode.ConvertToAllowedObject(InterestPaymentFunction.ComputeInterestPayment(rate, per, nper, pv, fv, type));
            if (!(oipmt is double)) return oipmt;

		    double ipmt = (double)oipmt;

		    // Principal is the whole payment minus its interest; continuing the interest example,
		    // -100 - (-17.36) ≈ -82.64.
		    return ppmt-ipmt;
		}
	}
}
