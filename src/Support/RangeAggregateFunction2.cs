/*
 * Evaluates database-style aggregates over a worksheet range, and defines a set of smaller formula
 * token nodes. RangeAggregateFunction2.EvaluateRange takes the criteria range, the field and the
 * database range off the token list. It builds per-row matchers into a CriteriaRule, walks the
 * database rows and passes each matching field value to the subclass's AccumulateValue.
 * AccumulateValue keeps its running state in that same CriteriaRule and can stop the scan by
 * returning an error. Each subclass's Evaluate makes a fresh rule, runs the scan and turns the
 * rule's fields into the result; the variance classes scan twice by rewinding the token position.
 * The other classes cover user-defined calls, named references with a re-entry guard, what-if
 * table cells, operands and constants, and a public descriptor of a function's argument limits.
 */
using System;
using System.IO;
using System.Web;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Pdf;

namespace Support{
/// <summary>
/// Subclasses supply only AccumulateValue and an Evaluate that reads their totals out of the
/// CriteriaRule. Argument checks, header matching and row filtering all happen in this class.
/// </summary>
abstract class RangeAggregateFunction2 : DependentFunction {
	/// <summary>
	/// Called once per matching database row with that row's evaluated field cell. A non-null
	/// return ends the scan and becomes EvaluateRange's result, so subclasses return an error value
	/// to stop and null to keep going.
	/// </summary>
	protected abstract object AccumulateValue(object value, CriteriaRule rule);
	/// <summary>
	/// The fixed count of 3 covers the criteria range, the field and the database range.
	/// </summary>
	protected RangeAggregateFunction2(FontIndex tokenType, ParseContext parseContext):base(3,tokenType,parseContext){}
	/// <summary>
	/// Returns null on success and an error value otherwise, which is why every caller tests for
	/// non-null. The first value taken from the token list is treated as the criteria range, the
	/// second as the field and the third as the database range.
	/// </summary>
	internal object EvaluateRange(ParsedTokens tokens, CriteriaRule rule, EvalContext context, EvalOptions options, CellInfo cell) {
		// Any error in the criteria argument is reported as ErrValue rather than as the error it
		// held.
		object criteriaValue=tokens.EvaluateTop(context,options,cell); if (criteriaValue is FlexCel.Core.TFlxFormulaErrorValue) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		global::CellReference criteriaStart=null, criteriaEnd=null;
		// Any result other than the value cast from 255 is treated as an error and returned
		// unchanged; only that value lets evaluation continue with both corners set.
		FlexCel.Core.TFlxFormulaErrorValue error=FormulaNode.ExtractReferencePair(criteriaValue, out criteriaStart,out criteriaEnd,FlexCel.Core.TFlxFormulaErrorValue.ErrValue); if (error!=((FlexCel.Core.TFlxFormulaErrorValue)255)) {return error;}
		// Both corners must be in the same workbook object, compared by reference, and on the same
		// sheet; otherwise the result is ErrValue.
		if (!object.ReferenceEquals(criteriaStart.File,criteriaEnd.File)||criteriaStart.Sheet!=criteriaEnd.Sheet) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		// The criteria range needs a header row plus at least one condition row, so a one-row
		// range gives ErrValue. This also guarantees that rule.criteria built below has at least
		// one row.
		if (criteriaStart.Row>=criteriaEnd.Row) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		// Unlike the two ranges, an error in the field argument is passed through as it is.
		object field=tokens.EvaluateValue(context, EvaluatorHelpers.ValueOnly, options,cell); if (field is FlexCel.Core.TFlxFormulaErrorValue) {return field;}
		object databaseValue=tokens.EvaluateTop(context,options,cell); if (databaseValue is FlexCel.Core.TFlxFormulaErrorValue) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		global::CellReference databaseStart=null,databaseEnd=null;
		error=FormulaNode.ExtractReferencePair(databaseValue, out databaseStart,out databaseEnd,FlexCel.Core.TFlxFormulaErrorValue.ErrValue); if (error!=((FlexCel.Core.TFlxFormulaErrorValue)255)) {return error;}
		if (!object.ReferenceEquals(databaseStart.File,databaseEnd.File)||databaseStart.Sheet!=databaseEnd.Sheet) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		// Same shape rules as the criteria range: the database needs its header row and at least
		// one data row.
		if (databaseStart.Row>=databaseEnd.Row) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		// A text field is looked up by header name. Anything else must convert to a number, which
		// is read as a 1-based column position.
		string fieldName=field as string;
		int fieldIndex=-1;
		if (fieldName!=null) {
			for (int col=databaseStart.Col; col<=databaseEnd.Col; col++) {
				// Headers are compared case-insensitively under the current culture, and the first
				// matching column wins. For a database spanning B:E with the name in D, the
				// position is 4-2+1=3. If no header matches, fieldIndex stays -1 and is rejected
				// below.
				if (string.Equals(fieldName, Convert.ToString(databaseStart.File.GetEvaluatedCellValue(databaseStart.Sheet,databaseStart.Row,col,options,cell)), StringComparison.CurrentCultureIgnoreCase)) {fieldIndex=col-databaseStart.Col+1; break;}
			}
		} else {
			double fieldNumber;
			if (!FormulaNode.TryConvertToDouble(field,out fieldNumber)) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
			// Fractions are floored, so 2.7 selects the second column, while 0.5 becomes 0 and
			// fails the range check.
			fieldIndex=(int)Math.Floor(fieldNumber);
		}
		// Valid positions run from 1 to the database width; for B:E that is 1 to 4.
		if (fieldIndex<=0 || fieldIndex>databaseEnd.Col-databaseStart.Col+1) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		// The header index has to exist before BuildCriteria, because BuildCriteria maps the
		// criteria headers through it. databaseStart.Row is passed in as the header row that
		// formula criteria work from.
		CaseInsensitiveCounts headers=BuildHeaderIndex(context.Workbook, databaseStart, databaseEnd, options, cell);
		BuildCriteria(context.Workbook, rule, criteriaStart, criteriaEnd, headers, options, cell, databaseStart.Row);
		// Turns the 1-based position back into an absolute column: for B:E with position 3 that is
		// 2+3-1=4.
		return AggregateMatches(context.Workbook, rule, databaseStart, databaseEnd, databaseStart.Col+fieldIndex-1, options, cell);
	}
	/// <summary>
	/// Maps each non-empty header text in the first row of the range to its absolute column.
	/// ContainsKey keeps the first column when headers repeat, so a later duplicate header can
	/// never be found by name.
	/// </summary>
	static CaseInsensitiveCounts BuildHeaderIndex(FlexCel.Core.ExcelFile workbook, global::CellReference start, global::CellReference end, EvalOptions options, CellInfo cell) {
		CaseInsensitiveCounts headers=new CaseInsensitiveCounts();
		for (int col=start.Col; col<=end.Col; col++) {
			object header=FormulaNode.ConvertToAllowedObject(start.File.GetEvaluatedCellValue(start.Sheet,start.Row,col,options,cell));
			if (header!=null) {
				// Blank header cells and text that converts to an empty string are left out of the
				// index.
				string headerText=Convert.ToString(header); if (headerText!=null && headerText.Length!=0 && !headers.ContainsKey(headerText)) {headers[headerText]=col;}
			}
		}
		return headers;
	}
	/// <summary>
	/// Returns one slot per criteria column, holding the database column with the same header text.
	/// Headers with no such match get -1, and BuildCriteria then treats that column as a computed
	/// criterion instead of a column test.
	/// </summary>
	static int[] MapCriteriaColumns(FlexCel.Core.ExcelFile workbook, global::CellReference start, global::CellReference end, CaseInsensitiveCounts headers, EvalOptions options, CellInfo cell) {
		// Slots are indexed relative to the criteria range, so criteria columns F:H give three
		// slots, 0 to 2.
		int[] columnMap=new int[end.Col-start.Col+1];
		for (int col=start.Col; col<=end.Col; col++) {
			object header=FormulaNode.ConvertToAllowedObject(start.File.GetEvaluatedCellValue(start.Sheet,start.Row,col,options,cell));
			string headerText=Convert.ToString(header);
			int databaseColumn;
			if (headers.TryGetValue(headerText, out databaseColumn)) {columnMap[col-start.Col]=databaseColumn;}
			else {columnMap[col-start.Col]=-1;}
		}
		return columnMap;
	}
	/// <summary>
	/// Fills rule.criteria with one matcher array per criteria row below the header, each sized to
	/// the criteria width. Matchers are packed from slot 0 using count, so trailing slots stay
	/// null. MatchesAll stops at the first null, which makes a criteria row with no conditions
	/// match every database row.
	/// </summary>
	static void BuildCriteria(FlexCel.Core.ExcelFile workbook, CriteriaRule rule, global::CellReference start, global::CellReference end, CaseInsensitiveCounts headers, EvalOptions options, CellInfo cell, int headerRow) {
		int[] columnMap=MapCriteriaColumns(workbook,start,end,headers,options,cell);
		// Criteria rows 1 to 3 give 3-1=2 condition rows, because the header row carries no
		// conditions.
		rule.criteria=new CriteriaMatcher[end.Row-start.Row][];
		for (int row=start.Row+1; row<=end.Row; row++) {
			// count restarts for each row, so each row's matchers begin at slot 0.
			int count=0; rule.criteria[row-start.Row-1]=new CriteriaMatcher[end.Col-start.Col+1];
			for (int col=start.Col; col<=end.Col; col++) {
				int databaseColumn=columnMap[col-start.Col];
				if (databaseColumn<0) {
					// Columns whose header is not a database header are read raw rather than
					// evaluated, so a formula cell arrives as a formula object and not as its
					// result.
					int xf=-1;
					object value=start.File.GetCellValue(start.Sheet,row,col,ref xf);
					if (value==null) {continue;}
					FlexCel.Core.TFormula formula=value as FlexCel.Core.TFormula;
					if (formula!=null) {
						// The formula keeps its own row and column together with the database
						// header row, which FormulaCriteria receives to test each database row.
						rule.criteria[row-start.Row-1][count]=new FormulaCriteria(formula.Data, start.File, start.Sheet, new IntBounds(row, 0, col, 0), headerRow);
						count++;
					} else {
						bool isTrue;
						// A constant that converts to true puts no condition on the row and is
						// skipped.
						if (FormulaNode.TryConvertToBoolean(value,out isTrue)) {if (isTrue) {continue;}}
						// Any other constant makes the row fail as a whole. The never-match
						// matcher goes into slot 0, replacing any earlier matcher of this row, and
						// the rest of the row is not read.
						rule.criteria[row-start.Row-1][0]=new NeverMatchCriteria();
						break;
					}
				} else {
					// Under a matching database header, the evaluated cell becomes a test on that
					// database column; empty cells add no condition.
					object value=FormulaNode.ConvertToAllowedObject(start.File.GetEvaluatedCellValue(start.Sheet,row,col,options,cell));
					if (value!=null) {
						rule.criteria[row-start.Row-1][count]=CriteriaBase.CreateFromValue(value, databaseColumn, true);
						count++;
					}
				}
			}
		}
	}
	/// <summary>
	/// AND across one criteria row: returns false at the first failing matcher, and true on
	/// reaching a null slot or the end of the array.
	/// </summary>
	static bool MatchesAll(FlexCel.Core.ExcelFile workbook, EvalOptions options, CellInfo cell, int sheet, int row, CriteriaMatcher[] matchers) {
		for (int i=0; i<matchers.Length; i++) {
			CriteriaMatcher matcher=matchers[i];
			if (matcher==null) {return true;}
			if (!matcher.Evaluate(workbook, options, cell, sheet, row)) {return false;}
		}
		return true;
	}
	/// <summary>
	/// OR across criteria rows: a database row counts as soon as any one criteria row matches it
	/// completely.
	/// </summary>
	static bool MatchesAny(FlexCel.Core.ExcelFile workbook, EvalOptions options, CellInfo cell, CriteriaRule rule, int sheet, int row) {
		for (int i=0; i<rule.criteria.Length; i++) {
			if (MatchesAll(workbook, options, cell, sheet, row, rule.criteria[i])) {return true;}
		}
		return false;
	}
	/// <summary>
	/// Walks the data rows only, starting one below the header, and reads the field column of each
	/// matching row. The first non-null AccumulateValue result is returned at once. Otherwise the
	/// method returns null, and the caller reads its totals from rule.
	/// </summary>
	object AggregateMatches(FlexCel.Core.ExcelFile workbook, CriteriaRule rule, global::CellReference start, global::CellReference end, int column, EvalOptions options, CellInfo cell) {
		for (int row=start.Row+1; row<=end.Row; row++) {
			if (MatchesAny(start.File,options,cell,rule,start.Sheet,row)) {
				object value=FormulaNode.ConvertToAllowedObject(start.File.GetEvaluatedCellValue(start.Sheet,row,column,options,cell));
				object result=AccumulateValue(value,rule);
				if (result!=null) {return result;}
			}
		}
		return null;
	}
}

/// <summary>
/// Counts matching field cells that hold a number. Text, blanks, booleans and error values are
/// skipped, so an error never stops this count.
/// </summary>
sealed class CountFunction:RangeAggregateFunction2 {
	internal CountFunction(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is double) {rule.count++;}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		// A non-null value here can only be an error from the argument checks, so the count is
		// read only on success.
		if (error!=null) {return error;}
		return rule.count;
	}
}

/// <summary>
/// Counts matching field cells that are not empty, whatever type they hold, error values included.
/// </summary>
sealed class CountAllFunction:RangeAggregateFunction2 {
	internal CountAllFunction(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value!=null) {rule.count++;}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		return rule.count;
	}
}

/// <summary>
/// Adds numeric field values into rule.threshold, starting from the CriteriaRule default. The first
/// error value in a matching row stops the scan and becomes the result.
/// </summary>
sealed class SumFunction3:RangeAggregateFunction2 {
	internal SumFunction3(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is FlexCel.Core.TFlxFormulaErrorValue) {return value;}
		if (value is double) {rule.threshold+=(double)value;}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		return rule.threshold;
	}
}

/// <summary>
/// rule.enabled works as a "nothing taken yet" flag. While it is set, the first number is stored
/// unconditionally and the flag is cleared; later numbers replace the stored one only when smaller.
/// With no numeric match the result is whatever threshold held at the start.
/// </summary>
sealed class MinFunction2:RangeAggregateFunction2 {
	internal MinFunction2(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is FlexCel.Core.TFlxFormulaErrorValue) {return value;}
		if (value is double) {
			if (rule.enabled || ((double)value)<rule.threshold) {
				rule.threshold=(double)value;
				rule.enabled=false;
			}
		}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		return rule.threshold;
	}
}

/// <summary>
/// Mirrors MinFunction2 with the comparison reversed: the values 3, 8 and 5 leave threshold at 8.
/// </summary>
sealed class MaxFunction2:RangeAggregateFunction2 {
	internal MaxFunction2(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is FlexCel.Core.TFlxFormulaErrorValue) {return value;}
		if (value is double) {
			if (rule.enabled || ((double)value)>rule.threshold) {
				rule.threshold=(double)value;
				rule.enabled=false;
			}
		}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		return rule.threshold;
	}
}

/// <summary>
/// Keeps the running sum in threshold and the count of numbers in count; for example 2, 4 and 9
/// give 15/3=5.
/// </summary>
sealed class AverageFunction2:RangeAggregateFunction2 {
	internal AverageFunction2(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is FlexCel.Core.TFlxFormulaErrorValue) {return value;}
		if (value is double) {
			rule.count++;
			rule.threshold+=(double)value;
		}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		// No numeric match leaves count at 0, so the result is ErrDiv0 rather than a division by
		// zero.
		if (rule.count==0) {return FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;}
		return rule.threshold/rule.count;
	}
}

/// <summary>
/// Multiplies numeric field values into threshold, which Evaluate sets to 1 so that the first
/// number goes in unchanged. Any number clears rule.enabled.
/// </summary>
sealed class ProductFunction3:RangeAggregateFunction2 {
	internal ProductFunction3(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is FlexCel.Core.TFlxFormulaErrorValue) {return value;}
		if (value is double) {
			rule.threshold*=(double)value;
			rule.enabled=false;
		}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule(); rule.threshold=1;
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		// If enabled is still set after the scan, no number was multiplied in, so the result is 0
		// instead of the untouched starting value of 1.
		if (rule.enabled) {return 0;}
		return rule.threshold;
	}
}

/// <summary>
/// Returns the single matching field value. A second match ends the scan with ErrNum, and no match
/// gives ErrValue. The value is stored as found, so a blank or error cell is returned unchanged.
/// </summary>
sealed class SingleValueFunction:RangeAggregateFunction2 {
	internal SingleValueFunction(FontIndex tokenType, ParseContext parseContext):base(tokenType,parseContext){}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (rule.count>0) {return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;}
		rule.count++;
		rule.tag=value;
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRule rule=new CriteriaRule();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		if (rule.count!=1) {return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;}
		return rule.tag;
	}
}

/// <summary>
/// Computes a variance over numeric field values in two passes. Pass one, while inclusive is set,
/// sums the values into threshold and counts them. Pass two, with inclusive cleared, adds squared
/// distances from the mean held in lowerBound into upperBound. The divisor is count minus
/// sampleOffset.
/// </summary>
class VarianceFunction2:RangeAggregateFunction2 {
	int sampleOffset;
	protected VarianceFunction2(FontIndex tokenType, ParseContext parseContext, int offset):base(tokenType,parseContext){sampleOffset=offset;}
	protected override object AccumulateValue(object value, CriteriaRule rule) {
		if (value is FlexCel.Core.TFlxFormulaErrorValue) {return value;}
		// Evaluate below creates a CriteriaRangeRule, whose extra fields carry the mean, the
		// squared total and the pass flag.
		var rangeRule=rule as CriteriaRangeRule;
		if (value is double) {
			if (rangeRule.inclusive) {
				rangeRule.count++;
				rangeRule.threshold+=(double)value;
			} else {
				double deviation=((double)value)-rangeRule.lowerBound;
				rangeRule.upperBound+=deviation*deviation;
			}
		}
		return null;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		CriteriaRangeRule rule=new CriteriaRangeRule();
		// EvaluateRange consumes the three arguments from the token list, so the position is saved
		// here and restored before pass two reads the same arguments again.
		int position=tokens.GetPosition();
		object error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		// Checked after pass one. With an offset of 1, a single number gives 1-1=0 and ErrDiv0;
		// with an offset of 0, only a scan with no numbers does.
		if (rule.count-sampleOffset<=0) {return FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;}
		rule.lowerBound=rule.threshold/rule.count;
		rule.upperBound=0;
		// Switches AccumulateValue to pass two. count is left as it is, because pass two never
		// changes it and it is reused in the divisor.
		rule.inclusive=false;
		tokens.SetPosition(position);
		error=EvaluateRange(tokens,rule,context,options,cell);
		if (error!=null) {return error;}
		// Example: 2, 4 and 6 give a mean of 12/3=4 and squared deviations of 4+0+4=8. An offset
		// of 1 returns 8/2=4, and an offset of 0 returns 8/3.
		return rule.upperBound/(rule.count-sampleOffset);
	}
}

/// <summary>
/// Adds nothing to VarianceFunction2; only the offset passed to the constructor sets the divisor.
/// </summary>
sealed class SampleVarianceFunction:VarianceFunction2 {
	internal SampleVarianceFunction(FontIndex tokenType, ParseContext parseContext, int offset):base(tokenType,parseContext,offset){}
}

/// <summary>
/// Returns the square root of the base variance, so 4 becomes 2. Error values from the base pass
/// through unchanged.
/// </summary>
sealed class StandardDeviationFunction:VarianceFunction2 {
	internal StandardDeviationFunction(FontIndex tokenType, ParseContext parseContext, int offset):base(tokenType,parseContext,offset){}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		object variance=base.Evaluate(tokens,context,stack,options,cell);
		if (variance is double) {return Math.Sqrt((double)variance); }
		return variance;
	}
}

/// <summary>
/// With more than one argument, evaluates only the top two values of the token list. The first
/// value taken is kept and returned, and the second is checked only for an error. With a single
/// argument that one value is returned. An error in either value is returned immediately.
/// </summary>
sealed class ArgumentSelectorFunction:DependentFunction {
	internal ArgumentSelectorFunction(int argCount, FontIndex tokenType, ParseContext parseContext):base(argCount,tokenType,parseContext){}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		object selected=null;
		if (argumentCount>1) {
			object last=tokens.EvaluateValue(context,options,cell); if (last is FlexCel.Core.TFlxFormulaErrorValue) {return last;}
			selected=last;
		}
		object first=tokens.EvaluateValue(context,options,cell); if (first is FlexCel.Core.TFlxFormulaErrorValue) {return first;}
		if (argumentCount>1) {return selected;}
		return first;
	}
}

sealed class UserDefinedFunctionCall:DependentFunction {
	internal UserDefinedFunctionCall(int argCount, FontIndex tokenType, ParseContext parseContext):base(argCount,tokenType,parseContext){}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		// argumentCount counts the function name plus its arguments, so a count below 1 leaves no
		// name and gives ErrNA.
		if (argumentCount<1) {return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;}
		object[] arguments=new object[argumentCount-1];
		int i;
		// Values come off the token list last-first, so filling the array from its end keeps the
		// arguments in call order. The name, as the first argument, is taken last.
		for (i=argumentCount-2; i>=0; i--) {
			arguments[i]=FormulaNode.NormalizeValue(tokens.EvaluateValue(context, MissingArgument2.AnyValue, options,cell));
		}
		string functionName=ValueConverter.ToString(tokens.EvaluateValue(context,options,cell));
		// The active sheet is saved because the user function can change it; the outer finally
		// restores it even when the call throws.
		int activeSheet=context.Workbook.ActiveSheet;
		try {
			// Push and pop are paired in the inner finally, so the call context is unwound before
			// the active sheet is restored.
			context.Workbook.PushCallContext(options,cell);
			try {
				// Row and column are passed 1-based with the context offsets added: Row 0 with
				// RowOffset 2 gives 3.
				return FormulaNode.NormalizeValue(context.Workbook.EvaluateUserDefinedFunction(functionName, new FlexCel.Core.TUdfEventArgs(context.Workbook, context.Sheet, context.Row+1+context.RowOffset, context.Col+1+context.ColOffset), arguments));
			} finally {
				context.Workbook.PopCallContext();
			}
		} finally {
			context.Workbook.ActiveSheet=activeSheet;
		}
	}
}

/// <summary>
/// Evaluates a defined name by fetching its token list and running it. WithTokenType changes
/// tokenType in place and returns this same node, not a copy, so every holder of the node sees the
/// new type.
/// </summary>
class NamedReferenceBase:FormulaNode {
	/// <summary>
	/// evaluating stays set for the whole of Evaluate so that a name reaching itself again during
	/// its own evaluation is caught.
	/// </summary>
	internal int NameIndex; FontIndex tokenType; bool evaluating;
	internal NamedReferenceBase(FontIndex aTokenType, int nameIndex):base(0){tokenType=aTokenType; NameIndex=nameIndex;}
	internal override FontIndex GetTokenType() {
		return tokenType;
	}
	internal override FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options) {
		tokenType=aTokenType;
		return this;
	}
	/// <summary>
	/// Records the unsupported feature on the context and gives ErrNA as the formula value.
	/// </summary>
	protected object ReportUnsupported(EvalContext context, FlexCel.Core.TUnsupportedFormulaErrorType errorType, string name) {
		context.AddUnsupported(errorType, name);
		return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
	}
	/// <summary>
	/// Returns true with nameTokens ready to evaluate, or false with result holding the final
	/// value. A defined external function yields its name as the result. An undefined function, an
	/// external reference and an invalid name give ErrNA, and a name with no tokens gives ErrName.
	/// </summary>
	protected virtual bool ResolveReference(ParsedTokens tokens, EvalContext context, EvalStack stack, out object result, out ParsedTokens nameTokens, EvalOptions options, CellInfo cell) {
		string externalName; bool isFunction, isInvalid;
		nameTokens=context.Workbook.GetNameTokens(NameIndex, out externalName, out isFunction, out isInvalid);
		if (isInvalid) {result=FlexCel.Core.TFlxFormulaErrorValue.ErrNA; return false;}
		if (externalName!=null) {
			if (isFunction) {
				if (!context.Workbook.IsDefinedFunction(externalName)) {result=ReportUnsupported(context,FlexCel.Core.TUnsupportedFormulaErrorType.MissingFunction,externalName); return false;}
				result=externalName; return false;
			} else {
				result=ReportUnsupported(context,FlexCel.Core.TUnsupportedFormulaErrorType.ExternalReference,externalName); return false;
			}
		}
		if (nameTokens==null || nameTokens.IsEmpty) {result=FlexCel.Core.TFlxFormulaErrorValue.ErrName; return false;}
		result=null;
		return true;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		// Entering again while the flag is set means the name refers back to itself. The flag is
		// cleared, the circular reference is recorded and ErrName is returned.
		if (evaluating) {
			evaluating=false;
			context.AddUnsupported(FlexCel.Core.TUnsupportedFormulaErrorType.CircularReference, string.Empty);
			return FlexCel.Core.TFlxFormulaErrorValue.ErrName;	
		}
		// The finally clears the flag on every exit, exceptions included, so a later evaluation is
		// not mistaken for recursion.
		evaluating=true;
		try {
			object result; ParsedTokens nameTokens; bool resolved=ResolveReference(tokens,context,stack,out result,out nameTokens,options,cell);
			if (!resolved) {return result;} 
			return nameTokens.EvaluateFormula(context,stack,options,cell);
		} finally {
			evaluating=false;
		}
	}
	/// <summary>
	/// Resolves the name the same way as Evaluate but without the re-entry flag. It passes
	/// ArgumentKinds.Reference in the stack position and runs the tokens through
	/// EvaluateFormulaStack.
	/// </summary>
	internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell) {
		object result; ParsedTokens nameTokens; bool resolved=ResolveReference(tokens,context,ArgumentKinds.Reference,out result,out nameTokens,options,cell);
		if (!resolved) {return result;} 
		return nameTokens.EvaluateFormulaStack(context,options,cell);
	}
	/// <summary>
	/// Equivalent only to another named reference with the same name index and token type.
	/// </summary>
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		NamedReferenceBase n=other as NamedReferenceBase; if (n==null) {return false;}
		if (n.NameIndex!=NameIndex || n.tokenType!=tokenType) {return false;}
		return true;
	}
}

/// <summary>
/// A name looked up with a SheetIndex as well as a NameIndex. Unlike the base class, it can
/// evaluate a name that lives in a linked workbook.
/// </summary>
class SheetNamedReference:NamedReferenceBase {
	internal int SheetIndex;
	internal SheetNamedReference(FontIndex aTokenType, int sheetIndex, int nameIndex):base(aTokenType,nameIndex){SheetIndex=sheetIndex;}
	protected override bool ResolveReference(ParsedTokens tokens, EvalContext context, EvalStack stack, out object result, out ParsedTokens nameTokens, EvalOptions options, CellInfo cell) {
		string fileName, externalName; int nameSheet; bool isFunction, isInvalid;
		// This lookup also returns the file name and the sheet of an external name.
		nameTokens=context.Workbook.GetNameTokens(SheetIndex, NameIndex, out fileName, out externalName, out nameSheet, out isFunction, out isInvalid);
		if (isInvalid) {result=FlexCel.Core.TFlxFormulaErrorValue.ErrNA; return false;}
		if (externalName!=null) {
			if (isFunction) {
				if (!context.Workbook.IsDefinedFunction(externalName)) {result=ReportUnsupported(context,FlexCel.Core.TUnsupportedFormulaErrorType.MissingFunction,externalName); return false;}
				result=externalName; return false;
			} else {
				FlexCel.Core.ExcelFile linkedFile=context.Workbook.GetLinkedWorkbook(fileName);
				if (linkedFile != null) {
					// A name not found in the linked workbook clears fileName, which the next
					// check turns into ErrRef.
					int namedRange=linkedFile.FindNamedRange(externalName, nameSheet);
					if (namedRange<0) {fileName=null; nameSheet=-1;}
					if (fileName == null) {
						result=FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
						return false;
					}
					// Evaluates in a cloned context pointed at the linked workbook, leaving the
					// caller's context unchanged. The value travels back through result with
					// false, so Evaluate returns it directly.
					var linkedContext=context.CloneContext();
					linkedContext.Workbook=context.Workbook.GetLinkedWorkbook(fileName);
					if (linkedContext.Workbook==null) {result=FlexCel.Core.TFlxFormulaErrorValue.ErrRef; return false;}
					result=linkedContext.Workbook.EvaluateNamedRange(namedRange, nameSheet, stack, options, cell); return false;					
				} else {
					// No linked workbook is available for that file, so the reference is recorded
					// as unsupported and gives ErrNA.
					result=ReportUnsupported(context,FlexCel.Core.TUnsupportedFormulaErrorType.ExternalReference,fileName); return false;
				}
			}
		}
		if (nameTokens==null || nameTokens.IsEmpty) {result=FlexCel.Core.TFlxFormulaErrorValue.ErrName; return false;}
		// result is not read when true is returned; the caller evaluates nameTokens instead.
		result=true;
		return true;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		SheetNamedReference n=other as SheetNamedReference; if (n==null) {return false;}
		if (n.SheetIndex!=SheetIndex) {return false;}
		return true;
	}
	/// <summary>
	/// GetIndex and SetIndex read and replace SheetIndex, not NameIndex.
	/// </summary>
	internal override int GetIndex() {
		return SheetIndex;
	}
	internal override void SetIndex(int value) {
		SheetIndex = value;
	}
}

/// <summary>
/// Evaluates a cell inside a what-if table. It re-evaluates one table cell under cloned options
/// that carry the input cell addresses and the values read from the table's top and left edges.
/// </summary>
class WhatIfTableReference:FormulaNode {
	internal int RowOffset;
	internal int ColumnOffset;
	internal WhatIfTableReference(int rowOffset, int columnOffset):base(0){RowOffset=rowOffset; ColumnOffset=columnOffset;}
	internal override FontIndex GetTokenType() {
		return FontIndex.Table;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		WhatIfTableReference n=other as WhatIfTableReference; if (n==null) {return false;}
		if (n.RowOffset!=RowOffset || n.ColumnOffset!=ColumnOffset) {return false;}
		return true;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		EvalOptions tableOptions=options.Clone();
		// WhatIfRow and WhatIfCol are stored 1-based, so a context row of 6 becomes 7.
		tableOptions.WhatIfRow=context.Row+1; tableOptions.WhatIfCol=context.Col+1; tableOptions.WhatIfSheet=context.Sheet;
		FlexCel.Core.TCellAddress rowInput, colInput;
		// RowOffset and ColumnOffset are held 0-based and passed 1-based; a null table gives
		// ErrNA.
		FlexCel.Core.TXlsCellRange table=context.Workbook.GetWhatIfTable(context.Sheet, RowOffset+1, ColumnOffset+1, out rowInput, out colInput);
		if (table==null) {return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;}
		// An absent input cell is stored as row 0, col 0 in the cloned options, which leaves the
		// caller's options untouched.
		if (rowInput!=null) {tableOptions.RowInputCell.Row=rowInput.Row; tableOptions.RowInputCell.Col=rowInput.Col;}
		else {tableOptions.RowInputCell.Row=0; tableOptions.RowInputCell.Col=0;}
		if (colInput!=null) {tableOptions.ColInputCell.Row=colInput.Row; tableOptions.ColInputCell.Col=colInput.Col;}
		else {tableOptions.ColInputCell.Row=0; tableOptions.ColInputCell.Col=0;}
		// The edge values sit outside the table, so a Top of 0 or less leaves no row above it and
		// gives ErrRef.
		if (table.Top<=0) {return FlexCel.Core.TFlxFormulaErrorValue.ErrRef;}
		// tableRow is the row just above the table and tableCol the column just left of it.
		int tableRow=table.Top-1;
		int tableCol=table.Left-1;

		int col;
		// With a row input cell, the value on the top edge in this column becomes RowInputValue
		// and the evaluated column moves to tableCol. Without one, the current column is kept.
		if (tableOptions.RowInputCell.IsEmpty()) {col=context.Col+1; tableOptions.RowInputValue=null;} else {
			col=tableCol; tableOptions.RowInputValue=context.Workbook.GetEvaluatedCellValue(context.Sheet,tableRow,context.Col+1, options, cell);
		}
		int row;
		// Same pattern for the column input: the value on the left edge in this row is read, and
		// the evaluated row moves to tableRow.
		if (tableOptions.ColInputCell.IsEmpty()) {row=context.Row+1; tableOptions.ColInputValue=null;} else {
			row=tableRow; tableOptions.ColInputValue=context.Workbook.GetEvaluatedCellValue(context.Sheet,context.Row+1, tableCol, options, cell);
		}
		// Example: table top 5, left 3, current cell at zero-based row 6, col 4, both inputs set.
		// The values read are at (4,5) and (7,2), and the cell evaluated is (4,2), where the edge
		// row and edge column meet.
		object result=context.Workbook.GetEvaluatedCellValue(context.Sheet,row,col,tableOptions,cell);
		return result;
	}
}

/// <summary>
/// Always evaluates to ErrNA; RowIndex and ColumnIndex only matter for equivalence.
/// </summary>
class ConstantErrorReference:FormulaNode {
	internal int RowIndex;
	internal int ColumnIndex;
	internal ConstantErrorReference(int rowIndex, int columnIndex):base(0){RowIndex=rowIndex; ColumnIndex=columnIndex;}
	internal override FontIndex GetTokenType() {
		return FontIndex.Table;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		ConstantErrorReference n=other as ConstantErrorReference; if (n==null) {return false;}
		if (n.RowIndex!=RowIndex || n.ColumnIndex!=ColumnIndex) {return false;}
		return true;
	}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
	}
}

/// <summary>
/// Operands take their value from the token list instead of computing one.
/// </summary>
abstract class OperandBase:FormulaNode {
	protected OperandBase(int argCount):base(argCount) {}
	internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
		return tokens.EvaluateValue(context,stack,options,cell);
	}
	internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell) {
		return tokens.EvaluateTop(context,options,cell)	;
	}
	/// <summary>
	/// Discarding an operand discards the arguments of the node before it in the token list.
	/// </summary>
	internal override void DiscardArguments(ParsedTokens tokens) {
		tokens.MovePrevious().DiscardArguments(tokens);
	}
}

class MissingArgumentToken:OperandBase{
	/// <summary>
	/// A single shared instance; Clone returns it because the token has no fields to copy.
	/// </summary>
	internal static readonly MissingArgumentToken Instance=new MissingArgumentToken();
	private MissingArgumentToken():base(0) {}
	internal override FontIndex GetTokenType() {
		return FontIndex.MissingArgument;
	}
	internal override FormulaNode Clone() {
		return this;
	}
}

class IntegerPairOperand:OperandBase {
	internal int FirstIndex;
	internal int SecondIndex;
	internal IntegerPairOperand(int firstIndex, int secondIndex):base(0) {
		FirstIndex=firstIndex;
		SecondIndex=secondIndex;
	}
	internal override FontIndex GetTokenType() {
		return FontIndex.Expression;
	}
	/// <summary>
	/// Equivalent only when both FirstIndex and SecondIndex match.
	/// </summary>
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		IntegerPairOperand n=other as IntegerPairOperand; if (n==null) {return false;}
		if (n.FirstIndex!=FirstIndex ||  n.SecondIndex!=SecondIndex) {return false;}
		return true;
	}
}

class IndexedOperand:OperandBase {
	private FontIndex tokenType;
	internal int Index;
	internal IndexedOperand(FontIndex aTokenType, int index):base(0){
		tokenType=aTokenType;
		Index=index;
	}
	internal override FontIndex GetTokenType() {
		return tokenType;
	}
	/// <summary>
	/// Changes the token type in place and returns this node, so the change is visible to everyone
	/// holding it.
	/// </summary>
	internal override FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options) {
		tokenType=aTokenType;
		return this;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		IndexedOperand n=other as IndexedOperand; if (n==null) {return false;}
		if (n.tokenType!=tokenType || Index!=n.Index) {return false;}
		return true;
	}
}

class ArrayOperand:IndexedOperand {
	internal CellBounds[] Items;
	internal ArrayOperand(FontIndex aTokenType, CellBounds[] items, int index):base(aTokenType,index){Items=items;}
	/// <summary>
	/// MemberwiseClone shares Items, so the array is copied to give the clone its own array; the
	/// elements themselves are copied shallowly.
	/// </summary>
	internal override FormulaNode Clone() {
		ArrayOperand t=(ArrayOperand)(MemberwiseClone());
		t.Items=(CellBounds[])Items.Clone();
		return t;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		ArrayOperand n=other as ArrayOperand; if (n==null) {return false;}
		// Beyond the base comparison, equivalence checks the item count only, not the items
		// themselves.
		if (n.Items.Length!=Items.Length) {return false;}
		return true;
	}		
}

class ErrorOperand:IndexedOperand {
	internal FlexCel.Core.TFlxFormulaErrorValue ErrorValue;
	internal ErrorOperand(FontIndex aTokenType, FlexCel.Core.TFlxFormulaErrorValue errorValue, int index):base(aTokenType,index){ErrorValue=errorValue;}
	/// <summary>
	/// Adds the error value to the base comparison of token type and index.
	/// </summary>
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		ErrorOperand n=other as ErrorOperand; if (n==null) {return false;}
		if (n.ErrorValue!=ErrorValue) {return false;}
		return true;
	}
}

class NameOperand:IndexedOperand {
	internal NameOperand(FontIndex aTokenType, int index):base(aTokenType,index){}
}

class FunctionOperand:IndexedOperand {
	internal FunctionOperand(FontIndex aTokenType, int index):base(aTokenType,index){}
}

class SheetOperand:IndexedOperand {
	internal SheetOperand(FontIndex aTokenType, int index):base(aTokenType,index){}
}

class RangeOperand:IndexedOperand {
	internal RangeOperand(FontIndex aTokenType, int index):base(aTokenType,index){}
}

/// <summary>
/// The argCount passed in is ignored, and every constant is built with 0 arguments.
/// </summary>
abstract class ConstantBase:OperandBase {
	internal ConstantBase(int argCount):base(0){}
	internal override FontIndex GetTokenType() {
		return FontIndex.Attribute;
	}
}

sealed class NullConstant:ConstantBase {
	/// <summary>
	/// A single shared instance; Clone returns it rather than a copy.
	/// </summary>
	internal static readonly NullConstant Instance=new NullConstant();
	private NullConstant():base(0){}
	internal override FormulaNode Clone() {
		return this;
	}
}

/// <summary>
/// All fields are readonly, so Clone returns the same instance instead of a copy.
/// </summary>
class ConstantReference:ConstantBase {
	internal readonly bool IsNegated;
	internal readonly CellAlignmentKind Source;
	internal readonly int Offset;
	internal ConstantReference(CellAlignmentKind source, int offset, bool isNegated):base(0) {
		Source=source;
		Offset=offset;
		IsNegated=isNegated;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		ConstantReference n=other as ConstantReference; if (n==null) {return false;}
		if (n.IsNegated!=IsNegated || n.Offset!=Offset || n.Source!=Source) {return false;}
		return true;
	}
	internal override FormulaNode Clone() {
		return this;
	}
}

class IntegerConstant:ConstantBase {
	internal int Value;
	internal IntegerConstant(int value):base(0) {
		Value=value;
	}
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		IntegerConstant n=other as IntegerConstant; if (n==null) {return false;}
		if (n.Value!=Value) {return false;}
		return true;
	}
}

class SmallIntegerConstant:IntegerConstant {
	internal SmallIntegerConstant(int value):base(value) {}
}

class IntegerArrayConstant:ConstantBase {
	internal int[] Values;
	internal IntegerArrayConstant(int[] values):base(0) {
		Values=values;
	}
	/// <summary>
	/// Two null arrays are equivalent, and a null array never equals a non-null one. Otherwise the
	/// lengths and every element must match.
	/// </summary>
	internal override bool IsEquivalentTo(FormulaNode other) {
		if(!base.IsEquivalentTo(other)) {return false;}
		IntegerArrayConstant n=other as IntegerArrayConstant; if (n==null) {return false;}
		if (n.Values==null) {return Values==null;}
		if (Values==null) {return false;}
		if (Values.Length!=n.Values.Length) {return false;}
		for (int i=0; i<Values.Length; i++) {
			if (Values[i]!=n.Values[i]) {return false;}
		}
		return true;
	}
}

/// <summary>
/// A single shared node built on SumFunction2 with one argument. WithTokenType ignores the
/// requested type and returns the shared instance, so that instance keeps its token type.
/// </summary>
class WildcardOperand:SumFunction2 {
	internal static readonly WildcardOperand Instance=new WildcardOperand();
	private WildcardOperand():base(1,FontIndex.Attribute, new ParseContext(FunctionDataSource.GetData(4), null)) {}
	internal override FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options) {
		return this;
	}
}

}
namespace FlexCel.Core {
/// <summary>
/// Describes one function by id, name and the allowed range of argument counts. All four values can
/// be replaced after construction through the properties.
/// </summary>
public class TImplementedFunction {
	int id;
	string functionName;
	int minArgCount;
	int maxArgCount;

	public TImplementedFunction(int aId, string aFunctionName, int aMinArgCount, int aMaxArgCount) {
		Id=aId;
		FunctionName=aFunctionName;
		minArgCount=aMinArgCount;
		maxArgCount=aMaxArgCount;
	}
	public int Id {
		get {return id;}
		set {id=value;}
	}
	public string FunctionName {
		get {return functionName;}
		set {functionName=value;}
	}
	public int MinArgCount {
		get {return minArgCount;}
		set {minArgCount=value;}
	}
	public int MaxArgCount {
		get {return maxArgCount;}
		set {maxArgCount=value;}
	}
}
}
