using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// COUNTBLANK: how many empty cells there are in a range. Cells with an empty text count too.
	/// </summary>
	internal sealed class RangeAggregateIgnoringAllFunction : AggregateFunction
	{
		internal RangeAggregateIgnoringAllFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		/// <summary>
		/// Errors from the range come back as they are; any other result that is not an accumulator
		/// gives #VALUE!.
		/// </summary>
		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			object value = ptgs.EvaluateValue(context, CountCellsFunction.BlankInstance, options, cell);
			if (value is TFlxFormulaErrorValue) return value;
			AggregateAccumulator count = value as AggregateAccumulator;
			if (count == null) return TFlxFormulaErrorValue.ErrValue;
			// The count of blank cells is returned as a double.
			return (double)count.Count;
		}
	}
}
