/*
 * Ties formula function nodes to the cell being parsed, and carries the parser's state in the
 * ParseContext value. Each node stores its token type and the FunctionInfo taken from
 * ParseContext.Cell, and registers itself in ParseContext.Tracker when one is given. WithTokenType
 * looks up a FormulaOptions cache keyed by cell index, token type and argument count, so each
 * token-type variant is built once and then shared.
 */
using FlexCel.Core;
using System;

namespace Support
{
    internal abstract class DependentFunction : FormulaNode
    {
        protected DependentFunction(int numArgs, FontIndex fun, ParseContext o) : base(numArgs)
        {
            tokenType = fun;
            Location = o.Cell;
            // Registration uses cell index, token type and argument count as its key, which is the
            // same key WithTokenType looks up.
            if (o.Tracker != null)
                o.Tracker.Add(o.Cell.Index, fun, numArgs, this);
        }

        internal override FontIndex GetTokenType()
        {
            return tokenType;
        }

        internal override FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options)
        {
            if (aTokenType == tokenType) return this;
            DependentFunction f;

            // A variant already built for this cell, token type and argument count is returned
            // instead of a new copy.
            if (options.TryGet(Location.Index, aTokenType, argumentCount, out f)) return f;

            // MemberwiseClone is a shallow copy, so the variant shares the same Location object
            // with this node.
            f = (DependentFunction)MemberwiseClone();
            f.tokenType = aTokenType;
            options.Add(Location.Index, aTokenType, argumentCount, f);

            return f;
        }

        internal override FormulaNode Clone()
        {
            return this; //A member function can't change.
        }


        internal FunctionInfo GetLocation()
        {
            return Location;
        }

        /// <summary>
        /// Two nodes match only when both are DependentFunctions with the same token type, argument
        /// count and Location; the concrete subclass is not compared.
        /// </summary>
        internal override bool IsEquivalentTo(FormulaNode other)
        {
            var function = other as DependentFunction;
            if (function == null) return false;
            if (function.tokenType != tokenType || function.argumentCount != argumentCount || function.Location != Location) return false;
            return true;
        }

        private FontIndex tokenType; 

        protected FunctionInfo Location;
    }

    internal struct ParseContext
    {
        internal FormulaOptions Tracker;
        internal FunctionInfo Cell;

        internal ParseContext(FunctionInfo fun, FormulaOptions names)
        {
            Cell = fun;
            Tracker = names;
            InArray = false;
            ArrayLevel = 0;
            InFunction = false;
            IsArray = false;
        }

        //The parser's state: is the formula an array formula, how deep are we in it, are we reading function arguments.
        internal bool InArray;
        internal int ArrayLevel;
        internal bool InFunction;
        internal bool IsArray;

        /// <summary>
        /// This constructor leaves Cell and Tracker null, so Nested and ForArgument copy them back
        /// after calling it; otherwise nested nodes would lose their cell and stop registering.
        /// </summary>
        internal ParseContext(bool inArray, int arrayLevel, bool inFunction)
        {
            Cell = null;
            Tracker = null;
            InArray = inArray;
            ArrayLevel = arrayLevel;
            InFunction = inFunction;
            IsArray = false;
        }

        internal ParseContext Nested(bool inFunction)
        {
            // IsArray starts false in the new context, because this constructor clears it.
            var result = new ParseContext(InArray, ArrayLevel + 1, inFunction);
            result.Cell = Cell;
            result.Tracker = Tracker;
            return result;
        }

        /// <summary>
        /// Example: with IsArray true and ArrayLevel 0, the argument context has InArray true and
        /// ArrayLevel 1, and any deeper level is kept; the new context has IsArray false again.
        /// When IsArray is false, an unchanged copy of this struct is returned.
        /// </summary>
        internal ParseContext ForArgument()
        {
            if (!IsArray) return this;
            var result = new ParseContext(true, Math.Max(ArrayLevel, 1), InFunction);
            result.Cell = Cell;
            result.Tracker = Tracker;
            return result;
        }
    }
}
