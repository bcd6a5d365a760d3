/*
 * Concrete criteria for boolean, empty, numeric, plain text and wildcard values, built by
 * CriteriaBase.CreateCriteria. Each one supplies an exact-match test used for Equal and an ordered
 * comparison used for the other kinds. The ordered comparison only succeeds when the cell value
 * has the criterion's own type.
 */
using System;
using FlexCel.Core;

namespace Support
{
	internal class BoolCriteria : CriteriaBase
	{
		private readonly bool boolValue;

		internal BoolCriteria(DataKind crit, int cols, bool matchValue)
            : base(crit, cols)
		{
			boolValue = matchValue;
		}

		internal override bool TryCompare(object a, ref int aComp)
		{
		    if (a is bool b)
		    {
		        // Boolean ordering puts false before true.
		        aComp = boolValue.CompareTo(b);
		        return true;
		    }
		    return false;
		}

		internal override bool MatchesExactly(object a)
		{
		    return a is bool b && boolValue.CompareTo(b) == 0;
		}
	}

    internal class EmptyCriteria : CriteriaBase
    {
        internal EmptyCriteria(DataKind crit, int cols)
            : base(crit, cols)
        {
        }

        internal override bool TryCompare(object a, ref int aComp)
        {
            // Nothing orders against an empty criterion, so every ordered kind fails and Distinct
            // always matches.
            return false;
        }

        internal override bool MatchesExactly(object a)
        {
            // Equal only accepts a cell whose value is the double 0.
            return a is double && (double) a == 0;
        }
    }

    internal class NumberCriteria : CriteriaBase
	{
		private readonly double numberValue;

		internal NumberCriteria(DataKind crit, int cols, double matchValue)
            : base(crit, cols)
		{
			numberValue = matchValue;
		}

		internal override bool TryCompare(object a, ref int aComp)
		{
		    if (a is double value)
		    {
		        aComp = numberValue.CompareTo(value);
		        return true;
		    }
		    return false;
		}

		internal override bool MatchesExactly(object a)
		{
		    if (a is double aD)
		    {
		        if (aD == numberValue) return true;
		    }
		    else
		    {
		        double value;
		        // A non-numeric cell still matches when its text parses as the same number in the
		        // current culture; ordered comparisons get no such conversion.
		        if (RuntimeCompat.TryParseNumber(ValueConverter.ToString(a), System.Globalization.CultureInfo.CurrentCulture, out value))
		        {
		            if (value == numberValue) return true;
		        }
		    }

		    return false;
		}
	}

	internal class TextCriteria : CriteriaBase
	{
		private string textValue;
		internal TextCriteria(DataKind crit, int cols, string matchValue)
            : base(crit, cols)
		{
			textValue = matchValue;
		}

		internal override bool TryCompare(object a, ref int aComp)
		{
			if (a is string value)
			{
				aComp = string.Compare(textValue, value, StringComparison.CurrentCultureIgnoreCase);

				return true;
			}

			return false;
		}

		internal override bool MatchesExactly(object a)
		{
		    // Any value is turned into text first, so cells of any type can match; case is ignored
		    // under the current culture.
		    return string.Equals(ValueConverter.ToString(a), textValue, StringComparison.CurrentCultureIgnoreCase);
		}
	}

	internal class WildcardCriteria : CriteriaBase
	{
		private string pattern;
		internal WildcardCriteria(DataKind crit, int cols, string matchValue)
            : base(crit, cols)
		{
			pattern = matchValue;
		}

		internal override bool TryCompare(object a, ref int aComp)
		{
			if (a is string value)
			{
				// Ordered comparisons treat the pattern as plain text; wildcards apply only to
				// Equal and Distinct.
				aComp = string.Compare(pattern, value, StringComparison.CurrentCultureIgnoreCase);

				return true;
			}

			return false;
		}

		internal override bool MatchesExactly(object a)
		{
			// A non-int result from the comparison counts as no match.
			object ret = FormulaNode.CompareValuesOptionalCase(ValueConverter.ToString(a), pattern, true);
			if (ret is int ic) return ic == 0;

			return false;
		}

		internal override bool DoesNotMatch(object a)
		{
			// Overridden so that Distinct is the exact negation of the wildcard match, including
			// for non-string cells.
			return !MatchesExactly(a);
		}
	}
}
