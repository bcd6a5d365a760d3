/*
 * Evaluates SERIESSUM. x, n and m come from the first three arguments, and the fourth supplies the
 * coefficients, which a SeriesSumAggregator weighs by successive powers of x.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Returns the sum of a power series
	/// </summary>
	public class SeriesSumImpl: TUserDefinedFunction
	{
		public SeriesSumImpl() : base("SERIESSUM")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 4, out err)) return err;

			double x;
			if (!TryGetDouble(arguments.Xls, parameters[0], out x, out err)) return err;
			double n;
			if (!TryGetDouble(arguments.Xls, parameters[1], out n, out err)) return err;
			double m;
			if (!TryGetDouble(arguments.Xls, parameters[2], out m, out err)) return err;

			// Example: x 2, n 1, m 1 with coefficients 1 and 3 gives 1·2 + 3·4 = 14; with no
			// coefficients the result is ErrNA.
			var accumulator = new Aggregators.SeriesSumAggregator(x, n, m);
			if (!TryGetDoubleList(arguments.Xls, parameters, 3, -1, accumulator, out err)) return err;
			return accumulator.Value;
		}

	}
}
