/*
 * Returns 1 when the number is at least the step and 0 otherwise; the step defaults to 0 when only
 * one argument is given.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Evaluates whether a number is greater than or equal to a threshold value
	/// </summary>
	public class GeStepImpl: TUserDefinedFunction
	{
		public GeStepImpl() : base("GESTEP")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, -1, out err)) return err;
			if (parameters.Length < 1 || parameters.Length > 2) return TFlxFormulaErrorValue.ErrValue;

			double number;
			if (!TryGetDouble(arguments.Xls, parameters[0], out number, out err)) return err;
			double step = 0;

			if (parameters.Length > 1 && !TryGetDouble(arguments.Xls, parameters[1], out step, out err)) return err;
			// Equality reaches the step: GESTEP(5, 5) is 1, and GESTEP(-1) is 0.
			return number >= step ? 1 : 0;
		}

	}

}
