/*
 * Holds the constant tokens of a parsed formula: numbers, text, booleans, errors, a missing
 * argument and array constants. The scalar nodes share ValueNode, whose Evaluate returns the
 * stored value and whose equivalence test compares the concrete type and the value. The array node
 * stands apart, because its token type can be changed after creation and evaluating it hands out a
 * copy of its values. A small class of integer constants at the end names the two variance modes.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Base of the constants written in a formula: they evaluate to their value.
	/// </summary>
	internal abstract class ValueNode : ImmutableFormulaNode
	{
		protected ValueNode() : base(0)
		{
		}

		protected abstract object GetValue();

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return GetValue();
		}

		internal override bool IsEquivalentTo(FormulaNode other)
		{
			ValueNode node = other as ValueNode;
			// The type must match as well as the value, so IntegerNode 1 and NumberNode 1.0 are
			// not equivalent even though both evaluate to 1.0.
			return node != null && node.GetType() == GetType() && object.Equals(node.GetValue(), GetValue());
		}
	}

	internal sealed class IntegerNode : ValueNode
	{
		private readonly int value;

		internal IntegerNode(int aValue)
		{
			value = aValue;
		}

		internal override FontIndex GetTokenType() { return FontIndex.Int; }
		internal int GetData() { return value; }
		/// <summary>
		/// Returned as a double, so evaluation sees the same kind of number it gets from a
		/// NumberNode.
		/// </summary>
		protected override object GetValue() { return (double)value; }
	}

	internal sealed class NumberNode : ValueNode
	{
		private readonly double value;

		internal NumberNode(double aValue)
		{
			value = aValue;
		}

		internal override FontIndex GetTokenType() { return FontIndex.Num; }
		internal double GetData() { return value; }
		protected override object GetValue() { return value; }
	}

	internal sealed class StringNode : ValueNode
	{
		private readonly string value;

		/// <summary>
		/// A text constant. Excel allows 255 characters: longer ones throw when throwIfTooLong, else they are cut.
		/// </summary>
		internal StringNode(string aValue, string formulaText, bool throwIfTooLong)
		{
			// Null passes through unchanged, and a 300 character text either throws or keeps its
			// first 255 characters.
			if (aValue != null && aValue.Length > 255)
			{
				if (throwIfTooLong) FlxMessages.ThrowException(FlxErr.ErrFormulaInvalid, formulaText);
				aValue = aValue.Substring(0, 255);
			}
			value = aValue;
		}

		internal override FontIndex GetTokenType() { return FontIndex.Str; }
		internal string GetData() { return value; }
		protected override object GetValue() { return value; }
	}

	internal sealed class BooleanNode : ValueNode
	{
		private readonly bool value;

		internal BooleanNode(bool aValue)
		{
			value = aValue;
		}

		internal override FontIndex GetTokenType() { return FontIndex.Bool; }
		internal bool GetData() { return value; }
		protected override object GetValue() { return value; }
	}

	internal sealed class ErrorNode : ValueNode
	{
		private readonly TFlxFormulaErrorValue value;

		internal ErrorNode(TFlxFormulaErrorValue aValue)
		{
			value = aValue;
		}

		internal override FontIndex GetTokenType() { return FontIndex.Err; }
		internal TFlxFormulaErrorValue GetData() { return value; }
		protected override object GetValue() { return value; }
	}

	/// <summary>
	/// An argument left empty: "=IF(A1,,2)".
	/// </summary>
	internal sealed class EmptyArgumentNode : ValueNode
	{
		/// <summary>
		/// A single shared instance, since the private constructor allows no other.
		/// </summary>
		internal static readonly EmptyArgumentNode Instance = new EmptyArgumentNode();

		private EmptyArgumentNode()
		{
		}

		internal override FontIndex GetTokenType() { return FontIndex.MissArg; }
		protected override object GetValue() { return MissingArgument.Instance; }
	}

	/// <summary>
	/// An array constant: "={1,2;3,4}".
	/// </summary>
	internal sealed class ArrayNode : FormulaNode
	{
		private FontIndex tokenType;
		private readonly object[,] values;

		internal ArrayNode(FontIndex aTokenType, object[,] aValues) : base(0)
		{
			tokenType = aTokenType;
			values = aValues;
		}

		internal override FontIndex GetTokenType() { return tokenType; }

		/// <summary>
		/// Changes this node and returns it instead of making a new one, so every holder of the
		/// node sees the new token type.
		/// </summary>
		internal override FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options)
		{
			tokenType = aTokenType;
			return this;
		}

		internal object[,] GetArrayValues() { return values; }

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Array.Clone gives a new array holding the same elements, so a caller can change the
			// result without changing the constant.
			return values.Clone();
		}

		internal override bool IsEquivalentTo(FormulaNode other)
		{
			ArrayNode node = other as ArrayNode;
			// The token type and dimensions are checked before the cells, which are then compared
			// one by one with object.Equals.
			if (node == null || node.tokenType != tokenType || !FormulaNode.HaveSameSize(node.values, values)) return false;
			for (int r = 0; r < values.GetLength(0); r++)
				for (int c = 0; c < values.GetLength(1); c++)
					if (!object.Equals(values[r, c], node.values[r, c])) return false;
			return true;
		}
	}

	/// <summary>
	/// The two kinds of variance: of a sample (n - 1 degrees of freedom) and of a whole population.
	/// </summary>
	internal static class VarianceMode
	{
		/// <summary>
		/// Plain int constants rather than enum members, with Sample as 1 and Population as 0.
		/// </summary>
		internal const int Sample = 1;
		internal const int Population = 0;
	}
}
