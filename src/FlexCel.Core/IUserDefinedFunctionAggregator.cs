using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Receives the values of a list of parameters of a user defined function, one at a time.
	/// </summary>
	public interface IUserDefinedFunctionAggregator
	{
		/// <summary>
		/// Processes one value. Return false and set err to stop with an error.
		/// </summary>
		bool Process(double value, out TFlxFormulaErrorValue err);
	}
}
