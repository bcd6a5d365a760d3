/*
 * Solves for the rate per period that balances a present value, a run of equal payments and a
 * future value. Because arguments arrive last-first, Evaluate reads the optional guess, type and
 * future value before present value, payment and period count. SolveRate then runs secant
 * iterations on RateEquation until the residual is near zero.
 */
using System;
using FlexCel.Core;

namespace Support
{
	internal sealed class RateFunction : BondBase
	{
		internal RateFunction(int addr, FontIndex exp, ParseContext tok)
            : base(addr, exp, tok)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			double guess = 0.1;
			if (argumentCount >= 6)
			{
				object oGuess = tokens.EvaluateValue(context, options, cell);
				if (oGuess is TFlxFormulaErrorValue) return oGuess;
				if (!FormulaNode.TryParseDouble(oGuess, out guess)) return TFlxFormulaErrorValue.ErrValue;
			}

			int type = 0;
			if (argumentCount >= 5)
			{
				object oType = tokens.EvaluateValue(context, options, cell);
				if (oType is TFlxFormulaErrorValue) return oType;

				if (!FormulaNode.TryParseDouble(oType, out var t)) return TFlxFormulaErrorValue.ErrValue;
				// Any non-zero type means payments fall at the start of each period.
				if (t != 0) type = 1;
			}

			double fv = 0;
			if (argumentCount >= 4)
			{
				object oFv = tokens.EvaluateValue(context, options, cell);
				if (oFv is TFlxFormulaErrorValue) return oFv;

				if (!FormulaNode.TryConvertToDouble(oFv, out fv)) return TFlxFormulaErrorValue.ErrValue;
			}

			object oPv = tokens.EvaluateValue(context, options, cell);
			if (oPv is TFlxFormulaErrorValue) return oPv;

			if (!FormulaNode.TryConvertToDouble(oPv, out var pv)) return TFlxFormulaErrorValue.ErrValue;

			object oPmt = tokens.EvaluateValue(context, options, cell);
			if (oPmt is TFlxFormulaErrorValue) return oPmt;

			if (!FormulaNode.TryConvertToDouble(oPmt, out var pmt)) return TFlxFormulaErrorValue.ErrValue;

			object oNper = tokens.EvaluateValue(context, options, cell);
			if (oNper is TFlxFormulaErrorValue) return oNper;

			if (!FormulaNode.TryConvertToDouble(oNper, out var nper)) return TFlxFormulaErrorValue.ErrValue;
			// A period count of zero or less is rejected before solving.
			if (nper <= 0) return TFlxFormulaErrorValue.ErrNum;

		    return SolveRate(nper, pmt, pv, fv, type == 0, guess);
		}

		internal static object SolveRate(double nper, double pmt, double pv, double fv, bool paymentsAtEndOfPeriod, double guess)
		{
			const int maxIterations = 150;
    	    const double tol = 0.00001;

            double x0 = guess;
            double y0 = RateEquation(x0, nper, pmt, pv, fv, paymentsAtEndOfPeriod);
            // The second starting point halves the guess when the residual is positive and doubles
            // it otherwise. A guess of 0 gives two equal points and goes straight to the flat-zone
            // nudge.
            double x1 = y0 > 0 ? x0 / 2 : x0 * 2;
            double y1 = RateEquation(x1, nper, pmt, pv, fv, paymentsAtEndOfPeriod);
  
            //Secant method             
            for (int i = 0; i < maxIterations; i++)
            {
                // Equal residuals would make the secant step divide by zero, so x0 moves 0.00001
                // away from x1 once before the solver gives up with ErrDiv0.
                if (y1 == y0)
                {
                    if (x1 > x0) x0 -= tol;
                    else x0 += tol;

                    y0 = RateEquation(x0, nper, pmt, pv, fv, paymentsAtEndOfPeriod);
                    if (y1 == y0) return TFlxFormulaErrorValue.ErrDiv0; //we are in a flat zone. Can't continue. 
                }

                x0 = x1 - (x1 - x0) * y1 / (y1 - y0);

                y0 = RateEquation(x0, nper, pmt, pv, fv, paymentsAtEndOfPeriod);

                // Convergence tests only the residual, against a fixed 0.0000001, unlike the
                // internal rate solver, which also limits the step.
                if (Math.Abs(y0) < 0.0000001)
                {
                    return x0;
                }

                //swap
                double t = y0;
                y0 = y1; 
                y1 = t;

                t = x0;
                x0 = x1;
                x1 = t;
            }

            // No convergence within 150 steps gives ErrNum.
            return TFlxFormulaErrorValue.ErrNum;
        }

        private static double RateEquation(double rate, double nper, double pmt, double pv, double fv, bool paymentsAtEndOfPeriod)
        {
            // At zero rate the annuity factor (powPy - 1) / rate tends to nper, which gives this
            // limit.
            if (rate == 0) return pv + pmt * nper + fv;

            double powPy = Math.Pow(rate + 1, nper);
            double ptype = paymentsAtEndOfPeriod ? 1.0 : 1.0 + rate;
            
            // Example: nper 2, pmt -100, pv 173.55, fv 0, payments at end, at rate 0.1: 173.55 *
            // 1.21 - 100 * 0.21 / 0.1 ≈ 210 - 210 = 0, so 0.1 is the root.
            return pv * powPy + pmt * ptype * (powPy - 1) / rate + fv;
        }
	}
}
