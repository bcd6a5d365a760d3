using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// COUNTIF(range, criteria): how many cells of range meet the criteria.
	/// </summary>
	internal sealed class CountBlankCriteriaFunction : DependentFunction
	{
		internal CountBlankCriteriaFunction(FontIndex fun, ParseContext n) : base(2, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// The two fixed arguments are one range and one criteria, which CriteriaArea.Aggregate
			// counts.
			return CriteriaArea.Aggregate(ptgs, context, options, cell, false, true, false);
		}
	}
}
