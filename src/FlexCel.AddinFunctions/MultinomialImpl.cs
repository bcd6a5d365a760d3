/*
 * Evaluates MULTINOMIAL by feeding every argument to a MultinomialAggregator and returning its
 * Value, which is either the result or an error; no arguments give ErrNA.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Calculates the Multinomial of a set of numbers
	/// </summary>
	public class MultinomialImpl : TUserDefinedFunction
	{
		public MultinomialImpl(): base("MULTINOMIAL")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, -1, out err)) return err;
			if (parameters.Length == 0) return TFlxFormulaErrorValue.ErrNA;

			// Example: 2, 3 and 4 give 9! / (2!·3!·4!) = 1260.
			Aggregators.MultinomialAggregator ret = new Aggregators.MultinomialAggregator();
			if (!TryGetDoubleList(arguments.Xls, parameters, 0, -1, ret, out err)) return err;
			return ret.Value;
		}
	}

}
