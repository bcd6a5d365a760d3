/*
 * Turns a cell's text into a TOneCellValue. GetCellValue walks the text, copies plain runs as
 * literal segments, and hands each tag it finds to ScanTagBody to locate the matching close brace.
 * SplitTagName splits the tag body into an upper-cased name and the text inside its parentheses.
 * Known tag names pick a segment type in a switch; other names are resolved against context
 * variables, parameter values, report variables and user functions, or are read as data fields.
 * SplitToArray and SplitToList cut arguments apart by reusing ScanTagBody, and many arguments are
 * evaluated by recursive GetCellValue calls that share context.Strings to detect a parameter value
 * that refers to itself.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
	#region Internal Functions
	internal static class ReportTagParser
	{
		/// <summary>
		/// Returns the smaller of two indexes, treating negatives as not found: (3, 7) gives 3, (5,
		/// -1) gives 5, and two negatives give -1.
		/// </summary>
		internal static int MinNonNegative(int a, int b)
		{
			if (a >= 0)
			{
				if (b >= 0) return Math.Min(a, b);
				return a;
			}

			if (b >= 0) return b;
			return -1;
		}

		#region Internal Functions
		/// <summary>
		/// Appends front[start, last) as a literal segment and moves start to last, so the caller's
		/// scan resumes at the tag or end that cut the run.
		/// </summary>
		static void AddValueToList(object text, string front, int last, ref int start, TOneCellValue lista)
		{
			object val = front.Substring(start, last - start);
			TRichString rt = text as TRichString;
			if (rt != null)
			{
				// When the source is rich text, the slice is rebuilt from it at offset start so
				// its font runs carry over; plain strings stay plain.
				val = new TRichString((string)val, rt, start);
			}
			lista.Add(new CellLiteralSegment(lista, val));
			start = last;
		}
		#endregion

		///<summary>
		///Advances index through a tag body, stopping at the matching closing brace (when requested)
		///or at a parameter delimiter outside quotes, parentheses and braces.
		///</summary>
		///<param name="front">String to be analyzed.</param>
		internal static void ScanTagBody(string front, ref int index, bool returnOnMatchingBrace)
		{
			// Braces are counted only at parenthesis level zero, and parentheses only outside
			// quotes. A delimiter or close brace inside a quoted string or a function call
			// therefore never ends the scan.
			int braceLevel = 0;
			int parenLevel = 0;
			bool inQuote = false;
			while (index < front.Length)
			{
				if (front[index] == ReportTag.StrQuote)
				{
					// A quote opens a quoted run. Inside one, two quotes in a row are an escaped
					// quote whose second character is skipped, and a single quote closes the run.
					if (!inQuote) inQuote = true;
					else if ((index + 1 < front.Length) && (front[index + 1] == ReportTag.StrQuote))
						index++;
					else inQuote = false;
				}
				else if (!inQuote)
				{
					if (front[index] == ReportTag.StrOpenParen) parenLevel++;
					else if (front[index] == ReportTag.StrCloseParen)
					{
						parenLevel--;
						// A close parenthesis with no matching open one throws at once, reporting
						// the character and its index.
						if (parenLevel < 0)
							FlxMessages.ThrowException(FlxErr.ErrIncorrectParenCharacter, front[index], index, front);
					}
					else if (parenLevel == 0)
					{
						// The open and close tokens are matched with IndexOf at the current
						// position, so they may be longer than one character.
						if (front.IndexOf(ReportTag.StrOpen, index) == index) braceLevel++;
						else if ((front.IndexOf(ReportTag.StrClose, index) == index) && (braceLevel > 0))
						{
							braceLevel--;
							// When asked to stop on the matching brace, index is left at the start
							// of the close token that brings the level back to zero, so inner tags
							// before it stay inside the body.
							if ((braceLevel == 0) && (returnOnMatchingBrace)) break;
							if (braceLevel < 0)
								FlxMessages.ThrowException(FlxErr.ErrIncorrectParenCharacter, ReportTag.StrClose, index, front);
						}
						else if ((braceLevel == 0))
						{
							// A delimiter ends the scan only at the top level. If none is found,
							// index ends equal to front.Length.
							if (front[index] == ReportTag.ParamDelim) break;
						}
					}
				}
				index++;
			}

			// Reaching the end still inside a quote, parenthesis or tag is reported as an error.
			if (inQuote) FlxMessages.ThrowException(FlxErr.ErrNonMatchingQuote, front);
			if (parenLevel > 0) FlxMessages.ThrowException(FlxErr.ErrNonMatchingParen, front);
			if (braceLevel > 0) FlxMessages.ThrowException(FlxErr.ErrNonMatchingBrace, front);
		}

		///<summary>
		///Removes the quotes around a value, if it is quoted.
		///</summary>
		///<param name="text">String to be analyzed.</param>
		internal static object UnquoteValue(TRichString text)
		{
			if (text == null) return text;
			// Only values longer than two characters that start and end with a quote are stripped,
			// so a bare pair of quotes comes back unchanged; null is passed through.
			if (text.Length > 2 && text[0] == ReportTag.StrQuote && text[text.Length - 1] == ReportTag.StrQuote)
				return text.Substring(1, text.Length - 2);

			return text;
		}

		///<summary>
		///Removes the quotes around a value, or converts it when it is not quoted.
		///</summary>
		///<param name="text">String to be analyzed.</param>
		internal static object ParseArgument(ExcelFile xls, TRichString text, ref int arrayFormulaRow)
		{
			// Quoted text is returned literally without conversion. Anything else goes to
			// ConvertString, which may update arrayFormulaRow through the ref.
			if (text.Length > 2 && text[0] == ReportTag.StrQuote && text[text.Length - 1] == ReportTag.StrQuote)
				return text.Substring(1, text.Length - 2);

			return xls.ConvertString(text, ref arrayFormulaRow);
		}

		///<summary>
		///Divides a string in function name and parameters.
		///</summary>
		///<param name="text">String to be analyzed.</param>
		///<param name="functionName">Resulting function name, in upper case.</param>
		///<param name="value">Text between the parentheses.</param>
		internal static void SplitTagName(TRichString text, out String functionName, out TRichString value)
		{
			// The name is everything before the first open parenthesis, trimmed and upper-cased
			// with the invariant culture. For example, " sum (a) " gives SUM with value a.
			string tmpString = text.ToString();
			int delimPos = tmpString.IndexOf(ReportTag.StrOpenParen);
			if (delimPos < 0) delimPos = tmpString.Length;
			functionName = tmpString.Substring(0, delimPos).Trim().ToUpper(CultureInfo.InvariantCulture);

			value = new TRichString();
			// Without an open parenthesis, value stays empty. Otherwise the rest of the text,
			// trimmed, must be wrapped in parentheses, which are then removed.
			if (delimPos + 1 < tmpString.Length)
			{
				value = text.Substring(delimPos).Trim();
				if ((value[0] != ReportTag.StrOpenParen) || (value[value.Length - 1] != ReportTag.StrCloseParen))
					FlxMessages.ThrowException(FlxErr.ErrNonMatchingParen, value);
				value = value.Substring(1, value.Length - 2);
			}
		}

		/// <summary>
		/// Same split, but also reports whether the name is a recognised tag and, if so, its type.
		/// </summary>
		static bool SplitTagName(TRichString text, out String functionName, out TRichString value, ref TValueType valueType)
		{
			SplitTagName(text, out functionName, out value);
			return ReportTag.TryGetTag(functionName, out valueType);
		}

		///<summary>
		///Separates a string at the parameter delimiters that are not quoted or nested.
		///</summary>
		///<param name="text">String to be analyzed.</param>
		///<param name="items">Receives one item for each expected parameter.</param>
		internal static void SplitToArray(TRichString functionName, TRichString text, TRichString[] items)
		{
			SplitToArray(functionName, text, items, false);
		}

		internal static void SplitToArray(TRichString functionName, TRichString text, TRichString[] items, bool errorIfMissingOptionalParams)
		{
			// commaPos is where the next item starts, and after each scan it moves past the
			// delimiter. For a 3-character text with a delimiter at index 1 and two items, the
			// scans stop at 1 and 3, giving items [0,1) and [2,3) and leaving commaPos at 4.
			int commaPos = 0;
			for (int i = 0; i < items.Length; i++)
			{
				int last = commaPos;

				ScanTagBody(text.ToString(), ref commaPos, false);
				// A scan that starts past the end means there are fewer parameters than items.
				// With the flag set, the remaining items stay null and the method returns;
				// otherwise it throws.
				if (commaPos > text.Length)
				{
					if (errorIfMissingOptionalParams) return;
					FlxMessages.ThrowException(FlxErr.ErrTagNotEnoughParameters, functionName);
				}
				items[i] = text.Substring(last, commaPos - last);
				commaPos++;
			}
			// Text left after the last expected item means there are extra parameters. An empty
			// text still fills one item with an empty string.
			if (commaPos < text.Length)
				FlxMessages.ThrowException(FlxErr.ErrTagWithTooManyParameters, functionName);
		}

		internal static void SplitToList(TRichString functionName, TRichString text, List<TRichString> list)
		{
			// Takes every parameter, however many. An empty text gives one empty item, and a
			// trailing delimiter gives a trailing empty item, because the loop runs while commaPos
			// is at most text.Length.
			int commaPos = 0;

			do
			{
				int last = commaPos;

				ScanTagBody(text.ToString(), ref commaPos, false);
				if (commaPos <= text.Length) list.Add(text.Substring(last, commaPos - last));
				commaPos++;
			} while (commaPos <= text.Length);
		}

		/// <summary>
		/// Maps the operation name, compared case-insensitively, to one of four expansion kinds;
		/// any other name throws with both the operation and the tag text.
		/// </summary>
		internal static WindowOption ParseRangeKind(string operation, string mode)
		{
			if (String.Equals(operation, ReportTag.ColFull1, StringComparison.InvariantCultureIgnoreCase))
				return WindowOption.ColumnExpanded;

			if (String.Equals(operation, ReportTag.RowFull1, StringComparison.InvariantCultureIgnoreCase))
				return WindowOption.RowExpanded;

			if (String.Equals(operation, ReportTag.ColRange1, StringComparison.InvariantCultureIgnoreCase))
				return WindowOption.ColumnRangeExpanded;

			if (String.Equals(operation, ReportTag.RowRange1, StringComparison.InvariantCultureIgnoreCase))
				return WindowOption.RowRangeExpanded;

			FlxMessages.ThrowException(FlxErr.ErrCouldNotGetValue, operation, mode);
			return WindowOption.Unknown;
		}

		private static VariableDictionary GetValues(ParameterValue aParamValue, TRichString aFirstPart, TRichString aSecondPart, ExcelFile aWorkbook, ReportContext aContext, ReportSection aSection, FlexCelReport aReport)
		{
			List<TRichString> items = new List<TRichString>();
			int row = -1;
			// The arguments are split without a fixed count; their number is checked against the
			// declared names below.
			SplitToList(aFirstPart, aSecondPart, items);

			VariableDictionary result = null;
			// A parameter value with names needs exactly one argument per name. One with no names
			// accepts only blank arguments and returns null.
			if (aParamValue.Names != null && aParamValue.Names.Length > 0)
			{
				result = new VariableDictionary();

				if (items.Count < aParamValue.Names.Length) FlxMessages.ThrowException(FlxErr.ErrTagNotEnoughParameters, aFirstPart);
				if (items.Count > aParamValue.Names.Length) FlxMessages.ThrowException(FlxErr.ErrTagWithTooManyParameters, aFirstPart);

				for (int i = 0; i < aParamValue.Names.Length; i++)
				{
					// Each argument is parsed and evaluated before binding, so the dictionary
					// holds TOneCellValue objects. The same row variable is passed to every
					// ParseArgument, so a row set while converting one argument is used for the
					// later ones.
					result.Add(aParamValue.Names[i].Trim(), GetCellValue(ParseArgument(aWorkbook, items[i], ref row), aWorkbook, aContext, row, aSection, aReport));
				}
			}
			else
			{
				if (aSecondPart.Trim().Length > 0)
					FlxMessages.ThrowException(FlxErr.ErrTagWithTooManyParameters, aFirstPart);
			}
			return result;
		}

		///<summary>
		///Parses the incoming value into a list of cell values.
		///</summary>
		///<param name="list">Value to be parsed.</param>
		///<param name="wb">Excelfile object that originated the call</param>
		///<param name="context">Values being evaluated for the call.</param>
		///<returns>The parsed values for the cell.</returns>
		///<param name="arrayFormulaRow">The row in the destination cell where arrayformulas will generate values</param>
		///<param name="section">The report section where this value will output.</param>
		///<param name="report">The report object making the call.</param>
		internal static TOneCellValue GetCellValue(object list, ExcelFile wb, ReportContext context, int arrayFormulaRow, ReportSection section, FlexCelReport report)
		{
			return GetCellValue(list, wb, context, arrayFormulaRow, section, report, false);
		}

		/// <summary>
		/// Formats, variables, parameter values and user functions all come from report. With a
		/// null report they stay null, and the tags or names that need them are skipped or not
		/// found.
		/// </summary>
		internal static TOneCellValue GetCellValue(object list, ExcelFile wb, ReportContext context, int arrayFormulaRow, ReportSection section, FlexCelReport report, bool parsingPriorVersionTag)
		{
			FormatDictionary formats = null;
			if (report != null) formats = report.Formats;

			VariableDictionary variables = null;
			if (report != null) variables = report.Variables;

			ParameterValueDictionary parameterValues = null;
			if (report != null) parameterValues = report.ParameterValues;

			UserFunctionDictionary userFunctions = null;
			if (report != null) userFunctions = report.UserFunctions;

			TOneCellValue result = new TOneCellValue(wb);

			result.FontIndex = arrayFormulaRow;
			result.PrefixFormat = null;
			result.SuffixFormat = null;
			result.PrefixSource = null;
			result.SuffixSource = null;

			// Values other than strings and rich strings are not parsed; each becomes one literal
			// segment.
			if (!(list is string) && !(list is TRichString))
			{
				result.Add(new CellLiteralSegment(result, list));
				return result;
			}

			string front = list.ToString();
			TRichString rsFront = list as TRichString;
			if (rsFront == null) rsFront = new TRichString(front);

			// Each pass either copies a literal run up to the next open token or parses one whole
			// tag, then advances start. An empty string yields a single empty literal segment.
			int start = 0;
			do
			{
				int indexOfWrongOpenTag = front.IndexOf(ReportTag.StrOpen, start);
				int indexOfIncludeOpenTag = -1;
				int open = MinNonNegative(indexOfWrongOpenTag, indexOfIncludeOpenTag);
				// If the open token is at index 4 and start is 0, characters 0 to 3 are added as a
				// literal and start becomes 4. The continue then tests the loop condition, and the
				// next pass finds the tag at start.
				if (open != start)	//First match is not a new tag
				{
					if (open < 0) open = front.Length;
					AddValueToList(list, front, open, ref start, result);
					continue;
				}

				//Now we know we have one of the opening tags.
				int last = open;
				int delta = 0;
				int closeDelta = 0;

				if (open == indexOfWrongOpenTag)
				{
					// last ends on the close token that matches this open, so nested tags inside
					// the body stay part of it.
					ScanTagBody(front, ref last, true);
					closeDelta = 1;
					delta = ReportTag.StrOpen.Length;
					// delta is the number of characters to skip before the tag name: the open
					// token, plus a '#' that follows it directly.
					if ((open + ReportTag.StrOpen.Length < front.Length) && (front[open + ReportTag.StrOpen.Length] == '#')) delta++;
				}
				else
				{
					last = front.Length - 1;
					delta = 2;
				}

				if (last < 0)
				{
					AddValueToList(list, front, front.Length, ref start, result);
					continue;
				}

				// The body runs from just after the open token to just before last. With the tag
				// at 0, delta 2 and the close at 10, it covers indices 2 to 9.
				TRichString value = rsFront.Substring(start + delta, last - (start + delta) - closeDelta + 1);
				TRichString delimitedValue = null;
				string valueString = string.Empty;
				TValueType valueType = TValueType.Comment;
				// Known tag names are dispatched on their type. Any other name is looked up below
				// as a variable, parameter value, user function or data field.
				if (SplitTagName(value, out valueString, out delimitedValue, ref valueType))
				{
					switch (valueType)
					{
						// A comment tag adds no segment, so it disappears from the output.
						case TValueType.Comment:
							break;

						case TValueType.IF:
							result.Add(IfValue.CreateIf(wb, context, arrayFormulaRow, section, report, result, value, delimitedValue));
							break;

						case TValueType.Evaluate:
							result.Add(new EvaluateValue(value.ToString(), result, new CompiledFormula(delimitedValue.ToString(), wb, section, report, context)));
							break;

						case TValueType.Equal:
							result.Add(ExternalCellValue.CreateExternalCell(wb, context, arrayFormulaRow, section, report, value.ToString(), result, delimitedValue, -1));
							break;

						case TValueType.Preprocess:
							// This tag only marks the result; no segment is added for it.
							result.IsTrimmed = true;
							break;

						case TValueType.Defined:
							result.Add(new DefinedNameCellValue(result, value, delimitedValue, context, report, section));
							break;

						case TValueType.DefinedFormat:
							// Format tags are dropped when there is no report to supply formats.
							// Their arguments are evaluated by a recursive call with row -1, not
							// with this cell's row.
							if (formats == null) // ignore it
								break;
							{
								int row = -1;
								TOneCellValue targetValue = GetCellValue(delimitedValue.ToString(), wb, context, row, section, report);
								result.Add(DefinedFormatCellValue.Create(value.ToString(), result, targetValue, formats));
								break;
							}

						case TValueType.FormatCell:
							if (formats == null)
								break;
							{
								int row = -1;
								TOneCellValue targetValue = GetCellValue(delimitedValue.ToString(), wb, context, row, section, report);
								result.Add(FormatCellTag.Create(value.ToString(), result, new FormatSettings(formats, null, targetValue)));
								break;
							}

						case TValueType.Html:
							TRichString[] htmlChunks = new TRichString[1];
							SplitToArray(value, delimitedValue, htmlChunks);
							bool useUsedRangeBestFit = false;
							// The single argument must equal the formula text for true or false,
							// ignoring case. Anything else, including an empty argument, throws.
							if (String.Equals(htmlChunks[0].ToString(), TFormulaMessages.TokenString(TFormulaToken.fmTrue), StringComparison.InvariantCultureIgnoreCase))
								useUsedRangeBestFit = true;
							else if (!String.Equals(htmlChunks[0].ToString(), TFormulaMessages.TokenString(TFormulaToken.fmFalse), StringComparison.InvariantCultureIgnoreCase))
								FlxMessages.ThrowException(FlxErr.ErrInvalidBooleanValue, htmlChunks[0].ToString(), TFormulaMessages.TokenString(TFormulaToken.fmFalse), TFormulaMessages.TokenString(TFormulaToken.fmTrue));

							result.Add(new HtmlCellValue(value.ToString(), result, useUsedRangeBestFit));
							break;

						case TValueType.FormatRange:
							if (formats == null)
								break;
							{
								int row = -1;
								// Takes exactly two arguments, each evaluated on its own as a cell
								// value.
								TRichString[] chunks = new TRichString[2];
								SplitToArray(value, delimitedValue, chunks);

								TOneCellValue top = GetCellValue(chunks[0].ToString(), wb, context, row, section, report);
								TOneCellValue left = GetCellValue(chunks[1].ToString(), wb, context, row, section, report);
								result.Add(new FormatRangeTag(value.ToString(), result, new FormatSettings(formats, top, left)));
								break;
							}

						case TValueType.FormatRow:
							if (formats == null)
								break;
							{
								int row = -1;
								TOneCellValue adjustValue = GetCellValue(delimitedValue.ToString(), wb, context, row, section, report);
								// Row and column format tags set up the result itself as the
								// prefix or suffix source and add only a placeholder segment.
								result.PrefixSource = adjustValue;
								result.PrefixFormat = formats;
								result.Add(new CellValueBase(value.ToString(), valueType, -1));
								break;
							}
						case TValueType.FormatCol:
							if (formats == null)
								break;
							{
								int row = -1;
								TOneCellValue adjustValue = GetCellValue(delimitedValue.ToString(), wb, context, row, section, report);
								result.SuffixSource = adjustValue;
								result.SuffixFormat = formats;
								result.Add(new CellValueBase(value.ToString(), valueType, -1));
								break;
							}

						case TValueType.RowHeight:
							TRichString[] heights = new TRichString[5];
							// The size and autofit tags allow missing trailing arguments; those
							// array slots are left null.
							SplitToArray(value, delimitedValue, heights, true);
							result.Add(new RowSizeAction(value.ToString(), result, heights));
							break;

						case TValueType.ColumnWidth:
							TRichString[] widths = new TRichString[4];
							SplitToArray(value, delimitedValue, widths, true);
							result.Add(new ColumnSizeAction(value.ToString(), result, widths));
							break;

						case TValueType.AutofitSettings:
							TRichString[] autofitSettings = new TRichString[5];
							SplitToArray(value, delimitedValue, autofitSettings, true);
							result.Add(new AutofitSettingsAction(value.ToString(), result, autofitSettings[0].ToString().Trim(), ValueConverter.ToString(autofitSettings[1]).Trim(), ValueConverter.ToString(autofitSettings[2]).Trim(), ValueConverter.ToString(autofitSettings[3]).Trim(), ValueConverter.ToString(autofitSettings[4]).Trim()));
							break;

						case TValueType.DeleteRange:
							int forRow = -1;
							TRichString[] deleteTokens = new TRichString[2];
							SplitToArray(value, delimitedValue, deleteTokens);
							// The first argument is evaluated as a cell value; the second must
							// name one of the four kinds accepted by ParseRangeKind.
							result.Add(new DeleteRangeAction(value.ToString(), result, new RangeDeleteAction(GetCellValue(deleteTokens[0].ToString(), wb, context, forRow, section, report), ParseRangeKind(deleteTokens[1].ToString(), value.ToString()))));
							break;

						case TValueType.DeleteRow:
							// True when the argument is empty or the full-delete keyword, and the
							// delete then spans columns 1 to Max_Columns + 1. The relative keyword
							// limits it to the section's own columns.
							bool errorOnMissing = DeleteParam(value, delimitedValue);
							if (errorOnMissing)
								result.Add(new DeleteRowAction(value.ToString(), result, new RowDeleteAction(0, 1, FlxConsts.Max_Columns + 1)));
							else
								result.Add(new DeleteRowAction(value.ToString(), result, new RowDeleteAction(0, section.GetRange().Left, section.GetRange().Right)));
							break;

						case TValueType.DeleteCol:
							// Same choice for columns: the delete spans rows 1 to Max_Rows + 1, or
							// only the section's rows.
							bool errorOnMissingC = DeleteParam(value, delimitedValue);
							if (errorOnMissingC)
								result.Add(new DeleteColumnAction(value.ToString(), result, new ColumnDeleteAction(0, 1, FlxConsts.Max_Rows + 1)));
							else
								result.Add(new DeleteColumnAction(value.ToString(), result, new ColumnDeleteAction(0, section.GetRange().Top, section.GetRange().Bottom)));
							break;

						case TValueType.MergeRange:
							TRichString[] rg = new TRichString[1];
							// Takes exactly one argument, passed on as text.
							SplitToArray(value, delimitedValue, rg);
							result.Add(new MergeRangeAction(wb, context, section, report, value.ToString(), result, rg[0].ToString()));
							break;

						case TValueType.Formula:
							result.Add(new FormulaCellValue(value.ToString(), result));
							break;

						case TValueType.Ref:
							var list2 = new List<TRichString>();
							// Ref takes any number of arguments.
							SplitToList(value, delimitedValue, list2);
							result.Add(new ReferenceCellValue(wb, result, value.ToString(), list2));
							break;

						case TValueType.ImgSize:
							result.Add(ImgSizeTag.Create(wb, context, section, report, result, value, delimitedValue));
							break;

						case TValueType.ImgPos:
							result.Add(ImgPosTag.Create(wb, context, section, report, result, value, delimitedValue));
							break;

						case TValueType.ImgFit:
							result.Add(ImageFitAction.Create(wb, context, section, report, result, value, delimitedValue));
							break;

						case TValueType.ImgDelete:
							result.Add(new ImageDeleteAction(ValueConverter.ToString(value), result));
							break;

						case TValueType.Lookup:
							result.Add(LookupValue.CreateLookup(wb, context, section, report, result, value, delimitedValue));
							break;

						case TValueType.Array:
							result.Add(ArrayValue.CreateArray(wb, context, section, report, result, value, delimitedValue));
							break;

						case TValueType.Include:
							// Without a report nothing can be included, so only a placeholder is
							// added.
							if (report != null)
								result.Add(IncludeValue.CreateInclude(wb, context, section, report, result, value, delimitedValue));
							else
								result.Add(new CellValueBase(value.ToString(), valueType, -1));
							break;

						case TValueType.Regex:
							result.Add(RegexCellValue.Create(wb, context, arrayFormulaRow, section, report, result, value, delimitedValue));
							break;

						case TValueType.HPageBreak:
							result.Add(new HorizontalPageBreakAction(value.ToString(), result));
							break;

						case TValueType.VPageBreak:
							result.Add(new VerticalPageBreakAction(value.ToString(), result));
							break;

						case TValueType.AutoPageBreaks:
							result.Add(AutoPageBreaksAction.Parse(value, result, delimitedValue));
							break;

						case TValueType.Aggregate:
							result.Add(NumericAggregateValue.CreateAggregate(wb, context, arrayFormulaRow, result, value, delimitedValue, section, report));
							break;

						case TValueType.List:
							result.Add(ConcatenateAggregateValue.CreateConcatenate(wb, context, arrayFormulaRow, result, value, delimitedValue, section, report));
							break;

						case TValueType.DbValue:
							result.Add(CellReferenceValue.CreateCellReference(wb, context, arrayFormulaRow, result, value, delimitedValue, section, report));
							break;

						default:
							// Other known tag types get a plain placeholder segment.
							result.Add(new CellValueBase(value.ToString(), valueType, -1));
							break;
					}
				}
				else
				{
					int font = -1;
					// If the first font run starts at the tag's first character, its font index is
					// passed to the segment so the output keeps that font; otherwise the index is
					// -1.
					if (value.RTFRunCount > 0 && value.RTFRun(0).FirstChar == 0) font = value.RTFRun(0).FontIndex;
					// A name that contains the data separator and has no parenthesised arguments
					// is read as a data field. Everything else goes through the named lookups.
					if ((value.ToString().IndexOf(ReportTag.DbSeparator) < 0) || (delimitedValue.Length > 0))
					{
						string tmpString = value.ToString();

						int delimPos = tmpString.IndexOf(ReportTag.ParamDelim);

						// f is the text before the first parameter delimiter, in its original
						// case, while valueString is the upper-cased name from SplitTagName. The
						// lookups below use one or the other, in this fixed order.
						string f = delimPos < 0 ? tmpString : tmpString.Substring(0, delimPos);

						if (context.Variables != null && context.Variables.ContainsKey(f))
						{
							// Context variables hold TOneCellValue objects, such as the arguments
							// that GetValues binds for a parameter value.
							result.Add(new ExternalCellValue(value.ToString(), result, (TOneCellValue)context.Variables[f], font));
						}
						else if (parameterValues != null && parameterValues.ContainsKey(valueString))	  //User defined values with params
						{
							// context.Strings holds the parameter values currently being expanded.
							// Finding this name there means it refers to itself, directly or
							// through others.
							if (context.Strings.ContainsKey(valueString))
								FlxMessages.ThrowException(FlxErr.ErrRecursiveTableDeclaration, valueString);

							context.Strings.Add(valueString, valueString);	//The value is being evaluated, calling it again is an error.
							ParameterValue t = parameterValues[valueString];
							VariableDictionary vals = GetValues(t, value, delimitedValue, wb, context, section, report);
							// The body is evaluated in a new context whose variables are the bound
							// arguments. It shares the same Strings set, so the recursion check
							// reaches nested calls.
							result.Add(new ExternalCellValue(value.ToString(), result, GetCellValue(t.Value, wb, new ReportContext(context.Strings, vals), arrayFormulaRow, section, report), font));
							// The name is removed once evaluation returns, so the same parameter
							// value can be used again elsewhere in the cell.
							context.Strings.Remove(valueString);
						}
						else if (variables != null && variables.ContainsKey(f))
						{
							result.Add(new PropertyValue(value.ToString(), result, variables[f], font));
						}
						else if (userFunctions != null && userFunctions.ContainsKey(valueString))	 //User defined functions
						{
							result.Add(UserFunctionValue.CreateUserFunction(wb, context, section, report, userFunctions[valueString], result, value, delimitedValue, font));
						}
						else if (delimPos >= 0)
						{
							// When nothing matches, the text after the first delimiter is parsed
							// as an argument and evaluated in its place.
							TRichString dbValue = value.Substring(delimPos + 1);
							result.Add(new ExternalCellValue(value.ToString(), result, GetCellValue(ParseArgument(wb, dbValue, ref arrayFormulaRow), wb, context, arrayFormulaRow, section, report), font));
						}
						else
						{
							// A name with no delimiter that matches nothing throws, reporting the
							// name.
							FlxMessages.ThrowException(FlxErr.ErrCouldNotFindTable, f);
						}
					}
					else
					{
						result.Add(DataSetCellValue.Create(wb, context, arrayFormulaRow, result, value, section, font, report, parsingPriorVersionTag));
					}
				}
				// Resumes after the close position; the loop ends when start reaches the end of
				// the text.
				start = last + 1;
			} while (start < front.Length);

			return result;
		}

		/// <summary>
		/// Reads the optional mode of a row or column delete. SplitToList always returns at least
		/// one item, so an empty argument yields true.
		/// </summary>
		private static bool DeleteParam(TRichString value, TRichString delimitedValue)
		{
			List<TRichString> list2 = new List<TRichString>();
			SplitToList(value, delimitedValue, list2);
			bool errorOnMissing = true;
			if (list2.Count == 1)
			{
				string param = ValueConverter.ToString(list2[0]);
				// Blank or the full-delete keyword gives true and the relative keyword gives
				// false, compared ignoring case. Any other word throws, listing both keywords, and
				// more than one argument also throws.
				if (param == null || param.Trim().Length == 0 || string.Equals(param, ReportTag.StrFullDelete, StringComparison.InvariantCultureIgnoreCase))
				{
					errorOnMissing = true;
				}
				else if (string.Equals(param, ReportTag.StrRelativeDelete, StringComparison.InvariantCultureIgnoreCase))
				{
					errorOnMissing = false;
				}
				else FlxMessages.ThrowException(FlxErr.ErrCouldNotParseArgument, param, ReportTag.StrRelativeDelete, ReportTag.StrFullDelete);
			}
			else if (list2.Count > 1)
				FlxMessages.ThrowException(FlxErr.ErrTagWithTooManyParameters, value.ToString());
			return errorOnMissing;
		}
	}
	#endregion
}
