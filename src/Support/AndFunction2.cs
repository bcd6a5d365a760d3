using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// AND: true when all the logical values of the arguments are true. Ranges are read by AndFunction.
	/// </summary>
	internal sealed class AndFunction2 : DependentFunction
	{
		internal AndFunction2(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// AndFunction.Instance supplies both the range reduction and the combining rule.
			return LogicalFunction.Combine(argumentCount, AndFunction.Instance, ptgs, context, options, cell);
		}
	}

	internal static class LogicalFunction
	{
		/// <summary>
		/// Evaluates each argument with the AND or OR aggregator and combines the results with it.
		/// </summary>
		internal static object Combine(int argumentCount, EvalStack aggregator, ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			// Stays null until the first argument is combined; with no arguments it ends as
			// #VALUE!.
			object result = null;
			for (int i = 0; i < argumentCount; i++)
			{
				object value = ptgs.EvaluateValue(context, aggregator, options, cellInfo);
				object[,] array = value as object[,];
				// An array result is reduced to one value before combining.
				if (array != null) value = aggregator.EvaluateArray(array);
				// A missing argument counts as false.
				if (value is MissingArgument) value = false;
				if (value is TFlxFormulaErrorValue) return value;
				// A text value given directly fails the whole call with #VALUE!.
				if (value is string) return TFlxFormulaErrorValue.ErrValue;
				result = aggregator.CombineValues(result, value);
				if (result is TFlxFormulaErrorValue) return result;
			}
			bool isTrue;
			if (result == null || !FormulaNode.TryConvertToBoolean(result, out isTrue)) return TFlxFormulaErrorValue.ErrValue;
			return isTrue;
		}
	}
}
