/*
 * Evaluates the IF condition first and only then the argument it selects, jumping to the then or
 * else tokens through saved positions. An array condition is handled element by element, and every
 * path ends at the position after the whole call.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// IF: evaluates the condition and then only the argument it chooses. With no third argument the false result is FALSE.
	/// </summary>
	internal sealed class IfFunction : DependentFunction
	{
		internal IfFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Each position is taken before its ExecuteLast, so Choose can later jump straight to
			// either branch without evaluating the other.
			int elsePosition = ptgs.GetPosition();
			if (argumentCount > 2) ptgs.ExecuteLast();
			int thenPosition = ptgs.GetPosition();
			if (argumentCount > 1) ptgs.ExecuteLast();

			object condition = ptgs.EvaluateValue(context, options, cell);
			int endPosition = ptgs.GetPosition();
			if (condition is TFlxFormulaErrorValue) return condition;

			object result;
			object[,] conditions = condition as object[,];
			if (conditions != null)
			{
				result = ChooseEach(conditions, ptgs, context, stack, options, cell, thenPosition, elsePosition);
			}
			else
			{
				bool isTrue;
				// Text gives #VALUE! even when it could convert to a logical value.
				if (!TryConvertToBoolean(condition, out isTrue) || condition is string) return TFlxFormulaErrorValue.ErrValue;
				result = Choose(isTrue, ptgs, context, stack, options, cell, thenPosition, elsePosition);
			}

			ptgs.SetPosition(endPosition);
			return result;
		}

		private object Choose(bool isTrue, ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo, int thenPosition, int elsePosition)
		{
			if (isTrue)
			{
				// With only a condition, a true condition returns TRUE itself.
				if (argumentCount < 2) return true;
				ptgs.SetPosition(thenPosition);
			}
			else
			{
				if (argumentCount < 3) return false;
				ptgs.SetPosition(elsePosition);
			}
			object result = ptgs.EvaluateValue(context, stack, options, cellInfo);
			// A branch that is present but left empty, as in IF(x,,1), evaluates to 0.
			if (result is MissingArgument) return 0.0;
			return result;
		}

		//An array condition, as in an array formula: each element chooses between the elements of the results.
		private object ChooseEach(object[,] conditions, ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo, int thenPosition, int elsePosition)
		{
			// Both branches are evaluated once, before the loop, and each element then takes from
			// the branch its own condition chooses.
			object thenValue = Choose(true, ptgs, context, stack, options, cellInfo, thenPosition, elsePosition);
			object elseValue = Choose(false, ptgs, context, stack, options, cellInfo, thenPosition, elsePosition);
			object[,] result = new object[conditions.GetLength(0), conditions.GetLength(1)];
			for (int r = 0; r < result.GetLength(0); r++)
			{
				for (int c = 0; c < result.GetLength(1); c++)
				{
					object condition = conditions[r, c];
					bool isTrue;
					if (condition is TFlxFormulaErrorValue) result[r, c] = condition;
					else if (!TryConvertToBoolean(condition, out isTrue)) result[r, c] = TFlxFormulaErrorValue.ErrValue;
					else
					{
						object chosen = isTrue ? thenValue : elseValue;
						object[,] chosenArray = chosen as object[,];
						// An array result gives the element at the same row and column; a single
						// value is used for every element.
						result[r, c] = chosenArray == null ? chosen : GetCellValue(chosenArray, r, c);
					}
				}
			}
			return UnwrapSingleCell(result);
		}
	}
}
