/*
 * Defines the specialised cell-value parts that report tags compile into. Each part extends
 * CellValueBase and overrides Evaluate to fill an EvaluationContext, so TOneCellValue can join its
 * result with the cell's other parts. Arguments are split with ReportTagParser and checked once,
 * in constructors or Create factories. Evaluation then only reads the stored fields plus the row,
 * column and offsets passed in. Parts holding nested TOneCellValue arguments evaluate them into
 * fresh contexts and dispose them with themselves. Results are a regex match or replacement, a
 * cell reference string, a boolean existence check, or base output flagged as formula or HTML.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
        /// <summary>
        /// Applies a compiled regular expression to another evaluated value. With a replacement
        /// argument it returns the text with every match replaced; otherwise it returns the text of
        /// the first match, or an empty string when nothing matches.
        /// </summary>
        internal class RegexCellValue : CellValueBase
        {
            /// <summary>
            /// Compiled once in the constructor from the tag's pattern and options, then reused for
            /// every evaluated cell.
            /// </summary>
            internal Regex Pattern;
            /// <summary>
            /// Null when the tag has only three parameters, which makes Evaluate match instead of
            /// replace.
            /// </summary>
            internal TOneCellValue ReplacementValue;
            /// <summary>
            /// The value the pattern is applied to. This part owns it and disposes it in Dispose.
            /// </summary>
            internal TOneCellValue InputValue;

            internal RegexCellValue(string parserString, TOneCellValue value, string regEx, RegexOptions options, TOneCellValue valueToCheck,TOneCellValue replacement)
                : base(parserString, TValueType.Regex, - 1)
            {
                // An invalid pattern makes the Regex constructor throw here, so a bad pattern
                // fails when the part is created rather than when a cell is evaluated.
                this.Pattern = new Regex(regEx, options);
                this.ReplacementValue = replacement;
                this.InputValue = valueToCheck;
            }

            /// <summary>
            /// Expects three or four parameters in order: the ignore-case flag, the pattern, the
            /// value to check and an optional replacement. Fewer than three or more than four
            /// raises a parser error.
            /// </summary>
            static internal RegexCellValue Create(ExcelFile workbook, ReportContext context, int sheetForRefs, ReportSection section, FlexCelReport report, TOneCellValue value, TRichString parserString, TRichString parserParams)
            {
                List<TRichString> param = new List<TRichString>();
                ReportTagParser.SplitToList(parserString, parserParams, param);
                if (param.Count < 3) FlxMessages.ThrowException(FlxErr.ErrUnexpectedTokenAt, parserString);
                if (param.Count > 4) FlxMessages.ThrowException(FlxErr.ErrUnexpectedToken, parserString);

                // The pattern is converted to text now, so it stays fixed for the whole report;
                // only the checked value and the replacement become per-cell values.
                string regex = ValueConverter.ToString(ReportTagParser.ParseArgument(workbook, param[1], ref sheetForRefs));
                 
                RegexOptions options = RegexOptions.None;
                // Starts at -1 and is passed by reference to both ParseArgument calls, so any
                // sheet set while parsing the third parameter carries into the fourth.
                int sheetIndexToFind = -1;
                TOneCellValue valueToFind = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, param[2], ref sheetIndexToFind), workbook, context, sheetIndexToFind, section, report);
                TOneCellValue valueToReplace = null;
                if (param.Count > 3) valueToReplace = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, param[3], ref sheetIndexToFind), workbook, context, sheetIndexToFind, section, report);


                // After trimming, the flag must be exactly "0" or "1". "1" gives IgnoreCase, "0"
                // keeps None, and anything else, such as "true", raises an invalid-boolean error.
                string ign = param[0].ToString(CultureInfo.CurrentCulture).Trim();
                if (ign == "1") options = RegexOptions.IgnoreCase;
                else if (ign != "0") FlxMessages.ThrowException(FlxErr.ErrInvalidBooleanParameter, FlxParam.IgnoreCase.ToString(), ign, 0, 1);

                return new RegexCellValue(parserString.ToString(), value, regex, options, valueToFind, valueToReplace);
            }

            /// <summary>
            /// Disposes the two nested values this part owns. The finally block makes the base
            /// cleanup run even if one of those disposals throws.
            /// </summary>
            protected override void Dispose(bool isDisposing)
            {
                try
                {
                    if (isDisposing)
                    {
                        if (InputValue != null) InputValue.Dispose();
                        if (ReplacementValue != null) ReplacementValue.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(isDisposing);
                }
            }

            /// <summary>
            /// Each nested value is evaluated into its own context sharing the caller's workbook,
            /// so it cannot overwrite the caller's result. Both results are converted to strings
            /// first. Example: pattern \d+ on "ab12cd34" returns "12" with no replacement, or
            /// "abXcdX" with replacement "X".
            /// </summary>
            protected override void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext result)
            {
                string sr = null;
                EvaluationContext resultToCheck = new EvaluationContext(result.Workbook);
                InputValue.Evaluate(row, col, deltaRow, deltaCol, resultToCheck);
                
                if (ReplacementValue != null)
                {
                    EvaluationContext replaceRes = new EvaluationContext(result.Workbook);
                    ReplacementValue.Evaluate(row, col, deltaRow, deltaCol, replaceRes);
                    sr = Pattern.Replace(ValueConverter.ToString(resultToCheck.Value), ValueConverter.ToString(replaceRes.Value));
                }
                else
                {
                    sr = Pattern.Match(ValueConverter.ToString(resultToCheck.Value)).ToString();
                }

                result.Value = sr;
                result.ResultType = VariantResultType;
            }
        }
 
		/// <summary>
		/// Produces the same output as the base class, with IsCDATAResult set on the context before
		/// the base fills in the value.
		/// </summary>
		internal class FormulaCellValue : CellValueBase
		{
			internal FormulaCellValue(string parserString, TOneCellValue value) : base(parserString, TValueType.Formula, -1)
		{
		}

			protected override void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext result)
		{
                result.IsCDATAResult = true;
                base.Evaluate(row, col, deltaRow, deltaCol, result);
			}
		}

	    /// <summary>
	    /// Writes a cell reference as text. One or three parameters name a named range, offset by
	    /// the current delta; two parameters are row and column displacements from the current
	    /// cell.
	    /// </summary>
	    internal class ReferenceCellValue : CellValueBase
	    {
            /// <summary>
            /// Displacements from the two-parameter form, floored to integers; zero in the other
            /// forms.
            /// </summary>
            int rowDisplacement = 0;
            int colDisplacement = 0;
            /// <summary>
            /// Indexed by each matching named range's NameSheetIndex. It stays null in the
            /// two-parameter form, which is how Evaluate tells the forms apart.
            /// </summary>
            TCellAddress[] cellAddress = null;
            string sheetAndName;
            /// <summary>
            /// Set from the second and third parameters of the three-parameter form. When true, the
            /// delta is not added and the reference is absolute in that direction.
            /// </summary>
            bool absoluteRow = false;
            bool absoluteCol = false;

            internal ReferenceCellValue(ExcelFile workbook, TOneCellValue value, string parserString, List<TRichString> param)
                : base(parserString, TValueType.Ref, -1)
            {

                // Accepts one, two or three parameters; zero or more than three raises a parser
                // error.
                if (param.Count <= 0) FlxMessages.ThrowException(FlxErr.ErrUnexpectedTokenAt, parserString);
                if (param.Count > 3) FlxMessages.ThrowException(FlxErr.ErrUnexpectedToken, parserString);
                
                rowDisplacement = 0;
                colDisplacement = 0;
                cellAddress = null;
                sheetAndName = string.Empty;
                
                if (param.Count == 1 || param.Count == 3)
                {
                    sheetAndName = ValueConverter.ToString(param[0]);
                    cellAddress = new TCellAddress[workbook.SheetCount + 1]; // _values for active sheet and global name
                    bool found = false;
                    // Every named range whose name matches, ignoring case in the current culture,
                    // is stored in the slot of its NameSheetIndex. A name defined globally and on
                    // sheets fills several slots; a later match at the same index overwrites an
                    // earlier one.
                    for (int i = 1; i <= workbook.NamedRangeCount; i++)
                    {
                        TXlsNamedRange name = workbook.GetNamedRange(i);
                        if (string.Equals(sheetAndName, name.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Only the top-left cell of the named range is kept.
                            cellAddress[name.NameSheetIndex] = new TCellAddress(workbook.GetSheetName(name.SheetIndex), name.Top, name.Left, false, false);
                            found = true;
                        }
                    }

                    if (!found) FlxMessages.ThrowException(FlxErr.ErrNamedRangeNotFound, sheetAndName);
                    if (param.Count == 3)
                    {
                        string fromTemp = ValueConverter.ToString(param[1]).Trim();
                        // Each flag must equal the formula token for true or false, compared
                        // ignoring case in the invariant culture; anything else raises an
                        // invalid-parameter error.
                        if (string.Equals(fromTemp, TFormulaMessages.TokenString(TFormulaToken.fmTrue), StringComparison.InvariantCultureIgnoreCase)) absoluteRow = true;
                        else if (!string.Equals(fromTemp, TFormulaMessages.TokenString(TFormulaToken.fmFalse), StringComparison.InvariantCultureIgnoreCase)) FlxMessages.ThrowException(FlxErr.ErrInvalidReportCommandParameter, fromTemp, TFormulaMessages.TokenString(TFormulaToken.fmTrue), TFormulaMessages.TokenString(TFormulaToken.fmFalse));

                        fromTemp = ValueConverter.ToString(param[2]).Trim();
                        if (string.Equals(fromTemp, TFormulaMessages.TokenString(TFormulaToken.fmTrue), StringComparison.InvariantCultureIgnoreCase)) absoluteCol = true;
                        else if (!string.Equals(fromTemp, TFormulaMessages.TokenString(TFormulaToken.fmFalse), StringComparison.InvariantCultureIgnoreCase)) FlxMessages.ThrowException(FlxErr.ErrInvalidReportCommandParameter, fromTemp, TFormulaMessages.TokenString(TFormulaToken.fmTrue), TFormulaMessages.TokenString(TFormulaToken.fmFalse));
                    }
                }

                if (param.Count == 2)
                {
                    double res = 0;
                    // Parsed with the invariant culture and then floored, so "1.7" gives 1 and
                    // "-0.5" gives -1.
                    if (!RuntimeCompat.TryParseNumber(ValueConverter.ToString(param[0]).Trim(), CultureInfo.InvariantCulture, out res))
                        FlxMessages.ThrowException(FlxErr.ErrInvalidReferenceArgument, ValueConverter.ToString(param[0]));
                    rowDisplacement = (int)Math.Floor(res);

                    if (!RuntimeCompat.TryParseNumber(ValueConverter.ToString(param[1]).Trim(), CultureInfo.InvariantCulture, out res))
                        FlxMessages.ThrowException(FlxErr.ErrInvalidReferenceArgument, ValueConverter.ToString(param[1]));
                    colDisplacement = (int)Math.Floor(res);
                }
            }

            protected override void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext result)
            {
                result.ResultType = VariantResultType;

                TCellAddress res;
	            
                // Row and column come in zero-based, so one is added for TCellAddress. Example:
                // row 3, deltaRow 2 and displacement 1 give row 7.
                if (cellAddress == null) res = new TCellAddress(row + deltaRow + rowDisplacement + 1, col + deltaCol + colDisplacement + 1);//all relative
                else
                {
                    // The slot for the default sheet's active sheet is tried first, then slot 0.
                    // If both are empty, a not-found error is raised.
                    TCellAddress aref = cellAddress[result.DefaultSheet.ActiveSheet];
                    if (aref == null) aref = cellAddress[0]; 
                    if (aref == null) FlxMessages.ThrowException(FlxErr.ErrNamedRangeNotFound, sheetAndName);
                    string sheet = string.Empty;
                    // The sheet name is written only when it differs from the default sheet's
                    // name, so references to the same sheet stay unqualified.
                    if (!string.Equals(aref.Sheet, result.DefaultSheet.SheetName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        sheet = aref.Sheet;
                    }

                    // Absolute directions ignore the delta. Example: a name at row 5 with deltaRow
                    // 3 gives row 8 when relative and row 5 when absolute.
                    int newRow = absoluteRow ? 0 : deltaRow;
                    int newCol = absoluteCol ? 0 : deltaCol;
                    res = new TCellAddress(sheet,  newRow + aref.Row, newCol + aref.Col, absoluteRow, absoluteCol);
                }
 
                // The context receives the reference text from CellRef, not the value of the
                // referenced cell.
                result.Value = res.CellRef;
            }
        }

        /// <summary>
        /// Flags the result as HTML, block or inline depending on the constructor argument, then
        /// lets the base class fill in the value.
        /// </summary>
        internal class HtmlCellValue : CellValueBase
        {
            ZoomKind htmlMode;

            internal HtmlCellValue(string parserString, TOneCellValue value, bool block)
                : base(parserString, TValueType.Html, -1)
            {
                if (block) htmlMode = ZoomKind.Block;
                else htmlMode = ZoomKind.Inline;
            }

            protected override void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext result)
            {
                result.HtmlType = htmlMode;
                base.Evaluate(row, col, deltaRow, deltaCol, result);
            }
        }

		/// <summary>
		/// Answers whether a name is defined. The check runs once in the constructor, and the
		/// stored boolean is returned for every cell.
		/// </summary>
		internal class DefinedNameCellValue : CellValueBase  //Defined value
		{
		    bool exists;

            internal DefinedNameCellValue(TOneCellValue value, TRichString parserString, TRichString parserParams, ReportContext context, FlexCelReport report, ReportSection section): base(parserString.ToString(), TValueType.Defined, - 1)
            {
                List<TRichString> param = new List<TRichString>();
                string pString = parserString.ToString();
                ReportTagParser.SplitToList(parserString, parserParams, param);
                // Takes the name and an optional scope word, which must match the local or global
                // tag string ignoring case. With no scope word the check is global.
                if (param.Count < 1) FlxMessages.ThrowException(FlxErr.ErrUnexpectedTokenAt, pString);
                if (param.Count > 2) FlxMessages.ThrowException(FlxErr.ErrUnexpectedToken, pString);
                bool isGlobal = true;
            
                if (param.Count >= 2)
                {
                    string res = ValueConverter.ToString(param[1]);
                    if (string.Equals(res, ReportTag.StrDefinedGlobal, StringComparison.InvariantCultureIgnoreCase)) isGlobal = true;
                    else if (string.Equals(res, ReportTag.StrDefinedLocal, StringComparison.InvariantCultureIgnoreCase)) isGlobal = false;
                    else FlxMessages.ThrowException(FlxErr.ErrInvalidParameterReplyWithOneOfTheFollowing2, res, ReportTag.StrDefinedLocal, ReportTag.StrDefinedGlobal);
                }

			    exists = ValueExist(ValueConverter.ToString(param[0]), isGlobal, context, report, section);
            }

			protected override void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext result)
			{
                result.ResultType = VariantResultType;
                result.Value = exists;
            }

            /// <summary>
            /// A name without the data-source separator is looked up by its part before the first
            /// parameter delimiter. The lookup checks context variables, then report parameter
            /// values, variables and user functions, and the first hit returns true. Names
            /// containing the separator go to DsValueExist instead.
            /// </summary>
            static private bool ValueExist(string _value, bool isGlobal, ReportContext context, FlexCelReport report, ReportSection section)
			{
                if (_value.IndexOf(ReportTag.DbSeparator)< 0)
				{
				    string upVal = _value;
					int a = upVal.IndexOf(ReportTag.ParamDelim);

					string nameOfFirstValue;
					if (a < 0) nameOfFirstValue = upVal; else nameOfFirstValue = upVal.Substring(0, a);

                    VariableDictionary parsedValues = null;
                    // A null report skips the three report dictionaries, leaving only the context
                    // variables.
                    if (report != null) parsedValues = report.Variables;
                    ParameterValueDictionary parameterValues = null;
                    if (report != null) parameterValues = report.ParameterValues;
                    UserFunctionDictionary userFunctions = null;
                    if (report != null) userFunctions = report.UserFunctions;


                    if (context.Variables != null && context.Variables.ContainsKey(nameOfFirstValue)) return true;
                    if (parameterValues != null && parameterValues.ContainsKey(nameOfFirstValue)) return true;
                    if (parsedValues != null && parsedValues.ContainsKey(nameOfFirstValue)) return true;
                    if (userFunctions != null && userFunctions.ContainsKey(nameOfFirstValue)) return true;

                    return false;
				}
				else return DsValueExist(_value, isGlobal, section, report);
        }

            /// <summary>
            /// Splits at the last separator, so the data-source name may itself contain separators.
            /// Example: for names A, B and C joined by the separator, the data source is A and B
            /// joined, and the column is C.
            /// </summary>
            private static bool DsValueExist(string _value, bool isGlobal, ReportSection section, FlexCelReport report)
			{
                ReportSection root = section;

			    int lastIndex = _value.LastIndexOf(ReportTag.DbSeparator);
			    if (lastIndex < 0) return false;

				string dsName = _value.Substring(0, lastIndex);
			    string restName = _value.Substring(lastIndex + 1);

				int a = restName.IndexOf(ReportTag.ParamDelim);

				string nameOfFirstValue;
				if (a < 0) nameOfFirstValue = restName; else nameOfFirstValue = restName.Substring(0, a);

                int col = -1;

                // Global scope asks the report for a data source by name. Local scope walks from
                // the current section through GetNextSection to the first section whose tag
                // matches, and fails if there is none or it has no record source.
                if (isGlobal)
                {
                    DataSetSource ds = GetDataSource(dsName, report);

                    if (ds == null) return false;
                    col = ds.GetColumns().GetColumn(nameOfFirstValue);
                }
                else
                {
                    while (root != null && !string.Equals(root.GetReportTag(), dsName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        root = root.GetNextSection();
                    }
                    if (root == null || root.GetRecordSource() == null) return false;
                    col = root.GetRecordSource().FindColumn(nameOfFirstValue);
                }

                // The full-dataset, captions, row-count and row-position names count as defined
                // for any data source that was found, even though they are not real columns.
                if (string.Equals(nameOfFirstValue, ReportTag.StrFullDsCaptions, StringComparison.InvariantCultureIgnoreCase)) return true;
                if (string.Equals(nameOfFirstValue, ReportTag.StrRowCountColumn, StringComparison.InvariantCultureIgnoreCase)) return true;
                if (string.Equals(nameOfFirstValue, ReportTag.StrRowPosColumn, StringComparison.InvariantCultureIgnoreCase)) return true;
                if (string.Equals(nameOfFirstValue, ReportTag.StrFullDs, StringComparison.InvariantCultureIgnoreCase)) return true;

			    return col >= 0;
            }

            private static DataSetSource GetDataSource(string tableName, FlexCelReport report)
            {
                return report.GetDataSource(tableName);
            }
		}

		/// <summary>
		/// Evaluates its condition value for each cell and returns true when the resulting text is
		/// a key of the format dictionary it was given.
		/// </summary>
		internal class DefinedFormatCellValue : CellValueBase
		{
			private TOneCellValue condition;
			private FormatDictionary cache;
			
		    private DefinedFormatCellValue(string parserString, TOneCellValue value, TOneCellValue condition, FormatDictionary cache)
                : base(parserString, TValueType.DefinedFormat, -1)
		    {
                this.condition = condition;
                this.cache = cache;
		    }
		
            internal static DefinedFormatCellValue Create(string parserString, TOneCellValue value, TOneCellValue condition, FormatDictionary cache)
            {
                return new DefinedFormatCellValue(parserString, value, condition, cache);
            }
 
			protected override void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext result)
			{
                // The condition is evaluated into a fresh context, so the caller's result stays
                // untouched until the boolean is written.
                EvaluationContext cond = new EvaluationContext();
                condition.Evaluate(row,col, deltaRow, deltaCol,cond);
                bool Cond = cache.ContainsKey(ValueConverter.ToString(cond.Value));

                result.ResultType = VariantResultType;
                result.Value = Cond;
            }

        }
}
