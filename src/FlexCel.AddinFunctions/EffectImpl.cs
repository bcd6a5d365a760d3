/*
 * Returns the effective annual rate for a nominal rate compounded a whole number of times a year.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Calculates the annual effective interest rate.
	/// </summary>
	public class EffectImpl: TUserDefinedFunction
	{
		public EffectImpl(): base("EFFECT")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 2, out err)) return err;

			double rate;
			if (!TryGetDouble(arguments.Xls, parameters[0], out rate, out err)) return err;
			double periods = 0;
			if (!TryGetDouble(arguments.Xls, parameters[1], out periods, out err)) return err;
			// Periods are floored, so 4.9 counts as 4; rate must be positive and periods at least
			// 1.
			periods = Math.Floor(periods);

			if (rate <= 0) return TFlxFormulaErrorValue.ErrNum;
			if (periods < 1) return TFlxFormulaErrorValue.ErrNum;

			// Example: 0.10 with 2 periods gives 1.05^2 - 1 = 0.1025.
			return Math.Pow(1 + rate / periods, periods) - 1;
		}
	}

}
