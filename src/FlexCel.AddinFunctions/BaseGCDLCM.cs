using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Base for functions that combine 2 or more numbers into a single result
	/// </summary>
	public abstract class BaseGCDLCM: TUserDefinedFunction
	{
		protected BaseGCDLCM(string name)
			: base(name)
		{
		}

		/// <summary>
		/// Each evaluation needs a fresh aggregator, because the aggregator holds state built up
		/// across the arguments.
		/// </summary>
		internal abstract Aggregators.AggregatorBase CreateAggregator();

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, -1, out err)) return err;
			// With no arguments there is nothing to combine, so #N/A is returned instead of the
			// aggregator's starting value.
			if (parameters.Length == 0) return TFlxFormulaErrorValue.ErrNA;

			Aggregators.AggregatorBase accumulator = CreateAggregator();
			// Every argument from index 0 on is fed to the aggregator, and the first failure
			// returns its error.
			if (!TryGetDoubleList(arguments.Xls, parameters, 0, -1, accumulator, out err)) return err;
			return accumulator.Value;
		}

	}

	/// <summary>
	/// Calculates the Greatest Common Divisor of 2 or more numbers
	/// </summary>
	public class GcdImpl : BaseGCDLCM
	{
		public GcdImpl(): base("GCD")
		{
		}

		internal override Aggregators.AggregatorBase CreateAggregator()
		{
			return new Aggregators.GcdAggregator();
		}
	}

	/// <summary>
	/// Calculates the Least Common Multiple of 2 or more numbers
	/// </summary>
	public class LcmImpl : BaseGCDLCM
	{
		public LcmImpl() : base("LCM")
		{
		}

		internal override Aggregators.AggregatorBase CreateAggregator()
		{
			return new Aggregators.LcmAggregator();
		}
	}

}
