/*
 * Returns the square root of a number times pi, rejecting negatives with ErrNum because they have
 * no real root.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Calculates sqrt(num*pi)
	/// </summary>
	public class SqrtPiImpl: TUserDefinedFunction
	{
		public SqrtPiImpl() : base("SQRTPI")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 1, out err)) return err;

			double num;
			if (!TryGetDouble(arguments.Xls, parameters[0], out num, out err)) return err;


			if (num < 0) return TFlxFormulaErrorValue.ErrNum;

			// Example: 1 gives about 1.7725, and 0 gives 0.
			return Math.Sqrt(num * Math.PI);
		}

	}
}
