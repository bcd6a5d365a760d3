/*
 * Rounds a number to the nearest multiple of another, with halves going away from zero.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Rounds a number to the desired multiple.
	/// </summary>
	public class MRoundImpl: TUserDefinedFunction
	{
		public MRoundImpl(): base("MROUND")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 2, out err)) return err;

			double number;
			if (!TryGetDouble(arguments.Xls, parameters[0], out number, out err)) return err;
			double multiple;
			if (!TryGetDouble(arguments.Xls, parameters[1], out multiple, out err)) return err;

			// A zero on either side returns 0 before the sign check, so zero never gives ErrNum;
			// otherwise both numbers must share a sign.
			if (number == 0 || multiple == 0) return 0;
			if (Math.Sign(number) != Math.Sign(multiple)) return TFlxFormulaErrorValue.ErrNum;

			// Example: 7.5 to a multiple of 3 is 2.5 multiples, rounded away from zero to 3,
			// giving 9.
			return multiple * Math.Round(number / multiple, MidpointRounding.AwayFromZero);
		}
	}
}
