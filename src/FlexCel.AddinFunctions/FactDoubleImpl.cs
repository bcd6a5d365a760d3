/*
 * Computes the double factorial of the floored argument, multiplying every second integer
 * downward.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Calculates the double factorial of a number
	/// </summary>
	public class FactDoubleImpl : TUserDefinedFunction
	{
		public FactDoubleImpl(): base("FACTDOUBLE")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 1, out err)) return err;

			double value;
			if (!TryGetDouble(arguments.Xls, parameters[0], out value, out err)) return err;

			value = Math.Floor(value);
			if (value < -1) return TFlxFormulaErrorValue.ErrNum;
			// Flooring turns -0.5 into -1, which returns 1; anything below -1 is ErrNum.
			if (value == -1) return 1d;

			if (value > 300) return TFlxFormulaErrorValue.ErrNum;
			return Dfact((int)value);
		}

		private object Dfact(int n)
		{
			double ret = 1;
			// Steps down by 2 from n: 7 gives 7·5·3 = 105 and 6 gives 6·4·2 = 48. For 0 and 1 the
			// loop never runs and the result is 1.
			for (int i = n; i > 1; i -= 2)
			{
				ret *= i;
			}
			return ret;
		}
	}

}
