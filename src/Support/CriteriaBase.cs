/*
 * Turns a criterion value, such as a cell value or text with a leading comparison operator, into a
 * typed matcher and tests single cells against it. CreateFromValue strips the operator prefix into
 * a DataKind, then CreateCriteria picks the subclass from what remains. Evaluate reads one cell at
 * the stored column for a given sheet and row. Test then maps the DataKind onto the subclass's
 * MatchesExactly, DoesNotMatch or TryCompare.
 */
using System;
using System.Globalization;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Common entry for every matcher: decides whether the given sheet and row satisfy the
	/// condition.
	/// </summary>
	internal abstract class CriteriaMatcher
	{
		internal abstract bool Evaluate(ExcelFile excelFile, EvalOptions options, CellInfo cellInfo, int sheet, int row);
	}

	internal abstract class CriteriaBase : CriteriaMatcher
	{
		private readonly DataKind kind;
		private readonly int column;


		internal CriteriaBase(DataKind crit, int cols)
		{
		    this.kind = crit;
			this.column = cols;
		}

		/// <summary>
		/// Returns false when the value's type cannot be ordered against this criterion; otherwise
		/// sets aComp to the criterion compared with the value, so it is negative when the
		/// criterion is the smaller one.
		/// </summary>
		internal abstract bool TryCompare(object a, ref int aComp);

		internal abstract bool MatchesExactly(object a);

		internal static CriteriaBase CreateFromValue(object criterion, int cols, bool useWildcards)
		{
			DataKind crit = DataKind.Equal;

			// Only string criteria can carry an operator prefix; other values keep Equal and pass
			// through unchanged.
			string critS = criterion as string;
			if (critS != null)
			{
				ParseOperatorPrefix(ref critS, out crit);
				criterion = critS;
			}

			return CreateCriteria(crit, cols, criterion, useWildcards);
		}

		internal override bool Evaluate(ExcelFile excelFile, EvalOptions options, CellInfo cellInfo, int sheet, int row)
		{
			// The column comes from the constructor, not the caller, so one instance always tests
			// the same column of whichever row is passed.
			object a = TExcelTypes.ConvertToAllowedObject(excelFile.EvaluateCell(sheet, row, column, options, cellInfo), excelFile.OptionsDates1904);
			return Test(a);
		}

		internal static CriteriaBase CreateCriteria(DataKind crit, int cols, object criterion, bool useWildcards)
		{
		    // A null criterion produces EmptyCriteria, whatever the operator.
		    if (criterion == null)
			{
				return new EmptyCriteria(crit, cols);
			}

		    string s = ValueConverter.ToString(criterion);
		    double v;

		    if (criterion is double d) return new NumberCriteria(crit, cols, d);

		    // Text that parses as a number in the current culture, after trimming, becomes a
		    // numeric criterion just like a double.
		    if (RuntimeCompat.TryParseNumber(s.Trim(), CultureInfo.CurrentCulture, out v))
		        return new NumberCriteria(crit, cols, v);

		    if (criterion is bool b) return new BoolCriteria(crit, cols, b);

		    // Text equal to the fmTrue or fmFalse token text, ignoring case, becomes a boolean
		    // criterion.
		    if (string.Equals(s, TFormulaMessages.TokenString(TFormulaToken.fmTrue), StringComparison.CurrentCultureIgnoreCase))
		    {
		        return new BoolCriteria(crit, cols, true);
		    }

		    if (string.Equals(s, TFormulaMessages.TokenString(TFormulaToken.fmFalse), StringComparison.CurrentCultureIgnoreCase))
		    {
		        return new BoolCriteria(crit, cols, false);
		    }

		    return useWildcards ? new WildcardCriteria(crit, cols, s) : new TextCriteria(crit, cols, s);
		}

		internal static void ParseOperatorPrefix(ref string s, out DataKind criteria)
		{
			criteria = DataKind.Equal;
			// Null or empty text is left as it is, with Equal.
			if (s == null || s.Length <= 0) return;

			if (s[0] == TFormulaMessages.TokenChar(TFormulaToken.fmEQ))
			{
				criteria = DataKind.Equal;
				s = s.Substring(1);
				return;
			}

			// An fmLT token followed by fmGT gives Distinct, and followed by fmEQ gives
			// LessOrEqual; each strips two characters. On its own it gives LessThan and strips
			// one.
			if (s[0] == TFormulaMessages.TokenChar(TFormulaToken.fmLT))
			{
				if (s.Length > 1)
				{
					if (s[1] == TFormulaMessages.TokenChar(TFormulaToken.fmGT))
					{
						criteria = DataKind.Distinct;
						s = s.Substring(2);
						return;
					}
					if (s[1] == TFormulaMessages.TokenChar(TFormulaToken.fmEQ))
					{
						criteria = DataKind.LessOrEqual;
						s = s.Substring(2);
						return;
					}
				}

				criteria = DataKind.LessThan;
				s = s.Substring(1);
				return;
			}

			// Text that starts with none of the three tokens is left whole and stays Equal.
			if (s[0] == TFormulaMessages.TokenChar(TFormulaToken.fmGT))
			{
				if (s.Length > 1 && s[1] == TFormulaMessages.TokenChar(TFormulaToken.fmEQ))
				{
					criteria = DataKind.GreaterOrEqual;
					s = s.Substring(2);
					return;
				}
				criteria = DataKind.GreaterThan;
				s = s.Substring(1);
			}
		}

		internal virtual bool DoesNotMatch(object aValue)
		{
		    int c = 0;
		    // A value whose type the criterion cannot compare counts as not matching, so Distinct
		    // with a numeric criterion accepts text cells.
		    return !TryCompare(aValue, ref c) || c != 0;
		}

	    internal bool Test(object a)
		{
			int aComp = 0;
			// Signs are reversed from the operator names because aComp is criterion versus cell. A
			// GreaterOrEqual criterion of 10 against a cell of 12 gives aComp -1 and passes.
			// Against 8 it gives 1 and fails.
			switch (kind)
			{
				case DataKind.Equal:
					return MatchesExactly(a);

				case DataKind.Distinct:
					return DoesNotMatch(a);

				case DataKind.GreaterOrEqual:
					if (TryCompare(a, ref aComp) && aComp <= 0)	return true;
				    break;

                case DataKind.GreaterThan:
					if (TryCompare(a, ref aComp) && aComp < 0)	return true;
                    break;

                case DataKind.LessOrEqual:
					if (TryCompare(a, ref aComp) && aComp >= 0)	return true;
                    break;

                    case DataKind.LessThan:
					if (TryCompare(a, ref aComp) && aComp > 0) return true;
					break;
			}

			// Ordered kinds fall through to false when TryCompare fails.
			return false;
		}
	}
}
