/*
 * Turns a parsed formula, stored as tokens in postfix order, back into A1 formula text by
 * evaluating it on a stack of strings. ToFormulaString hands each token to ConvertToken.
 * ConvertToken pops the texts of the token's operands, builds the token's own text, and returns it
 * to be pushed. Constants, references and functions are formatted by the helpers in their regions.
 * SheetPrefix puts the sheet, sheet range or external book in front of references and names. At
 * the end the whole formula is the one string left on the stack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Writes the parsed tokens of a formula back as formula text (A1 references, without the leading "="), as xlsx keeps it.
	/// </summary>
	internal static class FormulaConverter
	{
		/// <summary>
		/// row and col (0 based) are the cell of the formula, for its relative tokens. Strings longer than maxStringConstant
		/// can't be in a formula. writingXlsx writes the functions newer than Excel 2007 with the "_xlfn." prefix xlsx needs.
		/// Without a sheet, references are written without their sheet and names as #NAME?.
		/// </summary>
		internal static string ToFormulaString(ParsedTokens tokens, int row, int col, ISheetAccess sheet, WorkbookModel globals, int maxStringConstant, bool writingXlsx)
		{
			// Returning null here means a formula with no tokens has no text at all, which is
			// different from an empty string.
			if (tokens == null || tokens.Count == 0) return null;
			// With no sheet, xls stays null for every token. SheetPrefix then writes no prefix,
			// and names are written as the #NAME? error.
			ExcelFile xls = sheet == null ? null : sheet.Workbook;
			Stack<string> stack = new Stack<string>();
			for (int i = 0; i < tokens.Count; i++)
			{
				FormulaNode token = tokens.ItemAt(i);
				// A token that returns null pushes nothing. For example, A1, then 2, then an Add
				// token push "A1" and "2"; Add pops both and pushes one combined string.
				string text = ConvertToken(token, stack, xls, globals, row, col, maxStringConstant, writingXlsx);
				if (text != null) stack.Push(text);
			}
			// A count other than one means the operands and operators did not balance. The stack
			// is left empty or holding several partial texts.
			if (stack.Count != 1) FlxMessages.ThrowException(FlxErr.ErrInternal);
			return stack.Pop();
		}

		/// <summary>The text of a token with the arguments it takes from the stack; null for a token that adds no text (spaces, jumps, mem tokens).</summary>
		private static string ConvertToken(FormulaNode token, Stack<string> stack, ExcelFile xls, WorkbookModel globals, int row, int col, int maxStringConstant, bool writingXlsx)
		{
			// Integers and doubles are written with the invariant culture, so the decimal
			// separator does not depend on the machine. "R" keeps enough digits for the double to
			// read back as the same value.
			if (token is IntegerNode) return ((IntegerNode)token).GetData().ToString(CultureInfo.InvariantCulture);
			if (token is NumberNode) return ((NumberNode)token).GetData().ToString("R", CultureInfo.InvariantCulture);
			if (token is StringNode)
			{
				string s = ((StringNode)token).GetData();
				// A string exactly maxStringConstant long is accepted; only a longer one throws.
				if (s.Length > maxStringConstant) FlxMessages.ThrowException(FlxErr.ErrStringConstantInFormulaTooLong, s, string.Empty);
				return Quote(s);
			}
			if (token is BooleanNode || token is ErrorNode || token is ArrayNode) return ConstantText(token);
			if (token is EmptyArgumentNode) return string.Empty;
			// Pops the text on top of the stack and wraps it in the open and close parenthesis
			// tokens. The result is pushed back as a single operand.
			if (token is MissingArgumentToken) return TFormulaMessages.TokenString(TFormulaToken.fmOpenParen) + stack.Pop() + TFormulaMessages.TokenString(TFormulaToken.fmCloseParen);
			if (token is Support.CellReference) return CellText((Support.CellReference)token, xls, row, col);
			if (token is AreaReference) return AreaText((AreaReference)token, xls, row, col);
			// Checked before both named-reference branches below, because they call methods on
			// xls.
			if (token is NamedReferenceBase && xls == null) return TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrName);
			if (token is SheetNamedReference)
			{
				SheetNamedReference n = (SheetNamedReference)token;
				ExternSheetTable refs = globals == null ? null : globals.GetExternSheets();
				// Takes the external-name branch only when all of these hold: the extern sheet
				// exists, it is not internal, and the name fits in that SUPBOOK's external names.
				// NameIndex is 1-based, which is why the test is <= and the lookup uses NameIndex
				// - 1.
				if (refs != null && n.SheetIndex < refs.Count && !refs.IsInternalSheet(n.SheetIndex) && n.NameIndex <= refs.SupBooks()[refs.GetSupBookIndex(n.SheetIndex)].ExternalNames.Count) //a name of an add-in or of another workbook, as the file's SUPBOOK keeps it
					return refs.GetSheetName(refs.GetSupBookIndex(n.SheetIndex), string.Empty, globals, false) + refs.GetNameText(n.SheetIndex, n.NameIndex - 1, globals, false);
				string fileName, externalName; int nameSheet; bool isFunction, isInvalid;
				xls.GetNameTokens(n.SheetIndex, n.NameIndex, out fileName, out externalName, out nameSheet, out isFunction, out isInvalid);
				// An external name from GetNameTokens is written as it is, with no prefix.
				if (externalName != null) return externalName;
				// scope is the item the named-range list keeps for this name. A negative value
				// takes the branch that writes the name with no sheet prefix.
				int scope = xls.GetNamedRangeList().GetItemAt(n.NameIndex - 1);
				string book = fileName == null ? SheetPrefix(n.SheetIndex, xls) // a name of a sheet, or of a workbook ("[0]!Name" in xlsx)
					: fileName.Length == 0 ? (scope < 0 ? string.Empty : SheetPrefix(xls.AddSheet(scope + 1), xls)) // a name through the book's own list of names, with the sheet it belongs to
					: TFormulaMessages.TokenString(TFormulaToken.fmWorkbookOpen) + fileName + TFormulaMessages.TokenString(TFormulaToken.fmWorkbookClose) + TFormulaMessages.TokenString(TFormulaToken.fmExternalRef);
				// NameIndex is 1-based, so the name text is read at NameIndex - 1.
				return book + xls.GetNamedRangeList().GetNameAt(n.NameIndex - 1);
			}
			if (token is NamedReferenceBase) return xls.GetNamedRangeList().GetNameAt(((NamedReferenceBase)token).NameIndex - 1);
			if (token is DependentFunction) return FunctionText((DependentFunction)token, stack, writingXlsx);

			// Attr and mem tokens add no text. Unary plus and minus are written before their
			// operand, and percent after it.
			switch (token.GetTokenClass())
			{
				case FontIndex.Attr: case FontIndex.MemArea: case FontIndex.MemErr: case FontIndex.MemNoMem: case FontIndex.MemFunc: case FontIndex.MemAreaN: case FontIndex.MemNoMemN: return null;
				case FontIndex.UnaryPlus: return TFormulaMessages.TokenString(TFormulaToken.fmPlus) + stack.Pop();
				case FontIndex.UnaryMinus: return TFormulaMessages.TokenString(TFormulaToken.fmMinus) + stack.Pop();
				case FontIndex.UnaryPercent: return stack.Pop() + TFormulaMessages.TokenString(TFormulaToken.fmPercent);
			}

			switch (token.GetTokenClass())
			{
				case FontIndex.MemArea: case FontIndex.MemErr: case FontIndex.MemNoMem:
				case FontIndex.MemFunc: case FontIndex.MemAreaN: case FontIndex.MemNoMemN: return null; //the mem tokens before a reference write no text
				// Exp and Tbl push an empty string rather than null, so they still count as one
				// entry on the stack.
				case FontIndex.Exp: case FontIndex.Tbl: return string.Empty;
			}

			// Any other token must be a binary operator; a type with no operator text throws.
			string op = BinaryOperator(token.GetTokenType());
			if (op == null) FlxMessages.ThrowException(FlxErr.ErrInternal);
			// The right operand was pushed last, so it is popped first. Swapping the two pops
			// would reverse A1-B1 into B1-A1.
			string right = stack.Pop();
			return stack.Pop() + op + right;
		}

		/// <summary>
		/// Maps a binary token type to its operator text. Any other type gives null, which
		/// ConvertToken turns into an internal error.
		/// </summary>
		private static string BinaryOperator(FontIndex tokenType)
		{
			switch (tokenType)
			{
				case FontIndex.Add: return TFormulaMessages.TokenString(TFormulaToken.fmPlus);
				case FontIndex.Sub: return TFormulaMessages.TokenString(TFormulaToken.fmMinus);
				case FontIndex.Mul: return TFormulaMessages.TokenString(TFormulaToken.fmMul);
				case FontIndex.Div: return TFormulaMessages.TokenString(TFormulaToken.fmDiv);
				case FontIndex.Power: return TFormulaMessages.TokenString(TFormulaToken.fmPower);
				case FontIndex.Concat: return TFormulaMessages.TokenString(TFormulaToken.fmAnd);
				case FontIndex.Less: return TFormulaMessages.TokenString(TFormulaToken.fmLT);
				case FontIndex.LessEqual: return TFormulaMessages.TokenString(TFormulaToken.fmLE);
				case FontIndex.Equal: return TFormulaMessages.TokenString(TFormulaToken.fmEQ);
				case FontIndex.GreaterEqual: return TFormulaMessages.TokenString(TFormulaToken.fmGE);
				case FontIndex.Greater: return TFormulaMessages.TokenString(TFormulaToken.fmGT);
				case FontIndex.NotEqual: return TFormulaMessages.TokenString(TFormulaToken.fmNE);
				case FontIndex.Isect: return TFormulaMessages.TokenString(TFormulaToken.fmIntersect);
				case FontIndex.Union: return TFormulaMessages.TokenString(TFormulaToken.fmUnion);
				case FontIndex.Range: return TFormulaMessages.TokenString(TFormulaToken.fmRangeSep);
			}
			return null;
		}

		#region Constants
		private static string Quote(string s)
		{
			// Each quote character inside the string is doubled, and then the whole string is
			// wrapped in quotes. A string holding one quote becomes four quote characters plus the
			// rest of its text.
			string q = TFormulaMessages.TokenString(TFormulaToken.fmStr);
			return q + s.Replace(q, q + q) + q;
		}

		private static string ConstantText(object value)
		{
			// Boolean and error nodes are unwrapped to their data first, so they share the bool
			// and error branches below with array elements.
			if (value is BooleanNode) value = ((BooleanNode)value).GetData();
			if (value is ErrorNode) value = ((ErrorNode)value).GetData();
			ArrayNode array = value as ArrayNode;
			if (array != null)
			{
				object[,] values = array.GetArrayValues();
				StringBuilder sb = new StringBuilder(TFormulaMessages.TokenString(TFormulaToken.fmOpenArray));
				// Rows are separated by the row-separator token and columns by the
				// column-separator token. A 2x2 array writes v00, colsep, v01, rowsep, v10,
				// colsep, v11 between the braces. Each element goes back through ConstantText.
				for (int r = 0; r < values.GetLength(0); r++)
				{
					if (r > 0) sb.Append(TFormulaMessages.TokenString(TFormulaToken.fmArrayRowSep));
					for (int c = 0; c < values.GetLength(1); c++)
					{
						if (c > 0) sb.Append(TFormulaMessages.TokenString(TFormulaToken.fmArrayColSep));
						sb.Append(ConstantText(values[r, c]));
					}
				}
				return sb.Append(TFormulaMessages.TokenString(TFormulaToken.fmCloseArray)).ToString();
			}
			if (value is bool) return TFormulaMessages.TokenString((bool)value ? TFormulaToken.fmTrue : TFormulaToken.fmFalse);
			if (value is TFlxFormulaErrorValue) return TFormulaMessages.ErrString((TFlxFormulaErrorValue)value);
			if (value is string) return Quote((string)value);
			if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
		#endregion

		#region References
		/// <summary>
		/// Takes a 0-based row and column and writes them 1-based. The absolute marker goes before
		/// the column and before the row. Row 0, column 2 with both flags set writes the marker,
		/// the letters of column 3, the marker again, then "1".
		/// </summary>
		private static string Address(int row, int col, bool rowAbsolute, bool colAbsolute)
		{
			string abs = TFormulaMessages.TokenString(TFormulaToken.fmAbsoluteRef);
			return (colAbsolute ? abs : string.Empty) + TCellAddress.EncodeColumn(col + 1) + (rowAbsolute ? abs : string.Empty) + (row + 1).ToString(CultureInfo.InvariantCulture);
		}

		private static string CellText(Support.CellReference r, ExcelFile xls, int row, int col)
		{
			// Only the offset reference types carry a sheet, so only they get a prefix. For #REF!
			// the prefix is kept in front of the error.
			string sheet = r is OffsetReference ? SheetPrefix(r.GetIndex(), xls) : string.Empty;
			if (r.IsErrorReference()) return sheet + TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef);
			// the *Relative fields of the references keep whether the row or column is absolute
			return sheet + Address(r.OffsetRow(r.row, r.rowRelative, r.rowRelative, row, 0), r.OffsetColumn(r.column, r.columnRelative, r.columnRelative, col, 0), r.rowRelative, r.columnRelative);
		}

		private static string AreaText(AreaReference r, ExcelFile xls, int row, int col)
		{
			string sheet = r is OffsetAreaReference ? SheetPrefix(r.GetIndex(), xls) : string.Empty;
			if (r.IsErrorReference()) return sheet + TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef);
			string abs = TFormulaMessages.TokenString(TFormulaToken.fmAbsoluteRef);
			string sep = TFormulaMessages.TokenString(TFormulaToken.fmRangeSep);
			// An area counts as whole columns only when it spans rows 0 to Max_Rows and both row
			// flags are set. This check runs before the whole-rows check, so an area matching both
			// is written as columns.
			if (r.firstRow == 0 && r.secondRow == FlxConsts.Max_Rows && r.firstRowRelative && r.secondRowRelative) //whole columns: A:C
				return sheet + (r.firstColumnRelative ? abs : string.Empty) + TCellAddress.EncodeColumn(r.OffsetColumn(r.firstColumn, r.firstColumnRelative, r.firstColumnRelative, col, 0) + 1)
					+ sep + (r.secondColumnRelative ? abs : string.Empty) + TCellAddress.EncodeColumn(r.OffsetColumn(r.secondColumn, r.secondColumnRelative, r.secondColumnRelative, col, 0) + 1);
			if (r.firstColumn == 0 && r.secondColumn == FlxConsts.Max_Columns && r.firstColumnRelative && r.secondColumnRelative) //whole rows: 1:3
				return sheet + (r.firstRowRelative ? abs : string.Empty) + (r.OffsetRow(r.firstRow, r.firstRowRelative, r.firstRowRelative, row, 0) + 1).ToString(CultureInfo.InvariantCulture)
					+ sep + (r.secondRowRelative ? abs : string.Empty) + (r.OffsetRow(r.secondRow, r.secondRowRelative, r.secondRowRelative, row, 0) + 1).ToString(CultureInfo.InvariantCulture);
			return sheet
				+ Address(r.OffsetRow(r.firstRow, r.firstRowRelative, r.firstRowRelative, row, 0), r.OffsetColumn(r.firstColumn, r.firstColumnRelative, r.firstColumnRelative, col, 0), r.firstRowRelative, r.firstColumnRelative)
				+ sep
				+ Address(r.OffsetRow(r.secondRow, r.secondRowRelative, r.secondRowRelative, row, 0), r.OffsetColumn(r.secondColumn, r.secondColumnRelative, r.secondColumnRelative, col, 0), r.secondRowRelative, r.secondColumnRelative);
		}

		/// <summary>"Sheet1!", "'My sheet'!", "Sheet1:Sheet3!" for the sheet list externSheet of the workbook.</summary>
		private static string SheetPrefix(int externSheet, ExcelFile xls)
		{
			if (xls == null) return string.Empty;
			int firstSheet, lastSheet; bool isExternal; string externalFile;
			// The extern-sheet index is resolved to a first and last sheet, or to an external
			// file.
			xls.GetXlsTokenReferenceParts(externSheet, out firstSheet, out lastSheet, out isExternal, out externalFile);
			string name;
			string[] externalSheets = xls.GetExternalSheetNames(externSheet);
			// For an external book with no sheet names, only the file text is used. Otherwise the
			// file goes in workbook brackets, followed by its sheet names joined with the range
			// separator.
			if (isExternal) name = externalSheets == null ? externalFile : TFormulaMessages.TokenString(TFormulaToken.fmWorkbookOpen) + externalFile + TFormulaMessages.TokenString(TFormulaToken.fmWorkbookClose)
				+ string.Join(TFormulaMessages.TokenString(TFormulaToken.fmRangeSep), externalSheets);
			else
			{
				// GetSheetName takes a 1-based sheet, so the 0-based firstSheet and lastSheet get
				// +1. A range of sheets writes first:last.
				name = xls.GetSheetName(firstSheet + 1);
				if (lastSheet != firstSheet) name += TFormulaMessages.TokenString(TFormulaToken.fmRangeSep) + xls.GetSheetName(lastSheet + 1);
			}
			// A name stays unquoted only if it is non-empty, does not start with a digit, and
			// holds only letters, digits, '_', '.' and ':'. "Sheet1:Sheet3" stays plain, while "My
			// sheet" and "1Q" are quoted, with inner quotes doubled.
			bool plain = name.Length > 0 && !char.IsDigit(name[0]);
			foreach (char c in name) if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != ':') plain = false;
			if (!plain)
			{
				string q = TFormulaMessages.TokenString(TFormulaToken.fmSingleQuote);
				name = q + name.Replace(q, q + q) + q;
			}
			return name + TFormulaMessages.TokenString(TFormulaToken.fmExternalRef);
		}
		#endregion

		private static string FunctionText(DependentFunction f, Stack<string> stack, bool writingXlsx)
		{
			FunctionInfo info = f.GetLocation();
			string[] args = new string[f.ArgumentCount];
			// Arguments are popped last-first into the array, so args[0] is the leftmost argument.
			for (int i = args.Length - 1; i >= 0; i--) args[i] = stack.Pop();

			int first = 0;
			string name = info.Name;
			// For index 255 the first argument is the function's name. It is written as the name
			// and skipped in the argument list, so three popped arguments write
			// args[0](args[1],args[2]). Such functions never get the _xlfn. prefix.
			if (info.Index == 255 && args.Length > 0) //user defined function: its name is the first argument
			{
				name = args[0];
				first = 1;
			}
			else if (writingXlsx && info.needsXlfnPrefix) name = "_xlfn." + name;

			StringBuilder sb = new StringBuilder(name);
			sb.Append(TFormulaMessages.TokenString(TFormulaToken.fmOpenParen));
			// With no arguments left, only the name and the empty parentheses are written.
			for (int i = first; i < args.Length; i++)
			{
				if (i > first) sb.Append(TFormulaMessages.TokenString(TFormulaToken.fmFunctionSep));
				sb.Append(args[i]);
			}
			return sb.Append(TFormulaMessages.TokenString(TFormulaToken.fmCloseParen)).ToString();
		}
	}
}
