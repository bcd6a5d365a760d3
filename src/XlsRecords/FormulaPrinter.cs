using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	using CellReference = Support.CellReference;

	/// <summary>
	/// Writes the tokens of a formula back as the text Excel shows ("=SUM(Sheet1!A1:B2)*2"), for the cell at row, col (0 based).
	/// Sheet and defined names come from sheet; without it references are written without their sheet.
	/// </summary>
	internal static class FormulaPrinter
	{
		internal static string ToText(ParsedTokens tokens, int row, int col, ISheetAccess sheet)
		{
			string start = TFormulaMessages.TokenString(TFormulaToken.fmStartFormula);
			if (tokens == null || tokens.Count == 0) return start;

			Stack<string> stack = new Stack<string>();
			int position = tokens.GetPosition();
			tokens.SeekBeforeStart();
			try
			{
				while (!tokens.Eof())
				{
					Push(stack, tokens.MoveNext(), row, col, sheet);
				}
			}
			finally
			{
				tokens.SetPosition(position);
			}
			return start + (stack.Count > 0 ? stack.Pop() : string.Empty);
		}

		private static void Push(Stack<string> stack, FormulaNode t, int row, int col, ISheetAccess sheet)
		{
			DependentFunction function = t as DependentFunction;
			if (function != null)
			{
				stack.Push(Function(stack, function));
				return;
			}

			if (t is MissingArgumentToken) //the parentheses around an expression.
			{
				stack.Push(TFormulaMessages.TokenString(TFormulaToken.fmOpenParen) + Pop(stack) + TFormulaMessages.TokenString(TFormulaToken.fmCloseParen));
				return;
			}

			switch (t.GetTokenClass())
			{
				case FontIndex.Add: Binary(stack, TFormulaToken.fmPlus); return;
				case FontIndex.Sub: Binary(stack, TFormulaToken.fmMinus); return;
				case FontIndex.Mul: Binary(stack, TFormulaToken.fmMul); return;
				case FontIndex.Div: Binary(stack, TFormulaToken.fmDiv); return;
				case FontIndex.Power: Binary(stack, TFormulaToken.fmPower); return;
				case FontIndex.Concat: Binary(stack, TFormulaToken.fmAnd); return;
				case FontIndex.Lt: Binary(stack, TFormulaToken.fmLT); return;
				case FontIndex.Le: Binary(stack, TFormulaToken.fmLE); return;
				case FontIndex.Eq: Binary(stack, TFormulaToken.fmEQ); return;
				case FontIndex.Ge: Binary(stack, TFormulaToken.fmGE); return;
				case FontIndex.Gt: Binary(stack, TFormulaToken.fmGT); return;
				case FontIndex.Ne: Binary(stack, TFormulaToken.fmNE); return;
				case FontIndex.Isect: Binary(stack, TFormulaToken.fmIntersect); return;
				case FontIndex.Union: Binary(stack, TFormulaToken.fmUnion); return;
				case FontIndex.Range: Binary(stack, TFormulaToken.fmRangeSep); return;

				case FontIndex.Uplus: stack.Push(TFormulaMessages.TokenString(TFormulaToken.fmPlus) + Pop(stack)); return;
				case FontIndex.Uminus: stack.Push(TFormulaMessages.TokenString(TFormulaToken.fmMinus) + Pop(stack)); return;
				case FontIndex.Percent: stack.Push(Pop(stack) + TFormulaMessages.TokenString(TFormulaToken.fmPercent)); return;
				case FontIndex.Paren:
					stack.Push(TFormulaMessages.TokenString(TFormulaToken.fmOpenParen) + Pop(stack) + TFormulaMessages.TokenString(TFormulaToken.fmCloseParen));
					return;

				case FontIndex.MissArg: stack.Push(string.Empty); return;
				case FontIndex.Str: stack.Push(QuotedString(((StringNode)t).GetData())); return;
				case FontIndex.Err: stack.Push(TFormulaMessages.ErrString(((ErrorNode)t).GetData())); return;
				case FontIndex.Bool: stack.Push(TFormulaMessages.TokenString(((BooleanNode)t).GetData() ? TFormulaToken.fmTrue : TFormulaToken.fmFalse)); return;
				case FontIndex.Int: stack.Push(((IntegerNode)t).GetData().ToString(CultureInfo.InvariantCulture)); return;
				case FontIndex.Num: stack.Push(((NumberNode)t).GetData().ToString("R", CultureInfo.InvariantCulture)); return;
				case FontIndex.Array: stack.Push(ArrayText(((ArrayNode)t).GetArrayValues())); return;

				case FontIndex.Name:
					stack.Push(NameText(((NamedReferenceBase)t).NameIndex, sheet));
					return;
				case FontIndex.NameX:
					SheetNamedReference nameX = (SheetNamedReference)t;
					stack.Push(SheetPrefix(nameX.SheetIndex, sheet) + NameText(nameX.NameIndex, sheet));
					return;

				case FontIndex.Ref:
				case FontIndex.RefN:
				case FontIndex.RefRelative:
					stack.Push(CellText((CellReference)t, row, col));
					return;
				case FontIndex.Ref3d:
				case FontIndex.Ref3DN:
					stack.Push(SheetPrefix(t.GetIndex(), sheet) + CellText((CellReference)t, row, col));
					return;

				case FontIndex.Area:
				case FontIndex.AreaN:
				case FontIndex.AreaRelative:
					stack.Push(AreaText((AreaReference)t, row, col));
					return;
				case FontIndex.Area3d:
				case FontIndex.Area3DN:
					stack.Push(SheetPrefix(t.GetIndex(), sheet) + AreaText((AreaReference)t, row, col));
					return;

				case FontIndex.RefErr:
				case FontIndex.AreaErr:
					stack.Push(TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef));
					return;
				case FontIndex.RefErr3d:
				case FontIndex.AreaErr3d:
					stack.Push(SheetPrefix(t.GetIndex(), sheet) + TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef));
					return;

				case FontIndex.Exp:
				case FontIndex.Tbl:
					stack.Push(string.Empty);
					return;
			}
			//Attributes (spaces, jumps of IF and CHOOSE, volatile) and the mem tokens before a reference write no text.
		}

		private static string Pop(Stack<string> stack)
		{
			return stack.Count > 0 ? stack.Pop() : string.Empty;
		}

		private static void Binary(Stack<string> stack, TFormulaToken op)
		{
			string right = Pop(stack);
			string left = Pop(stack);
			stack.Push(left + TFormulaMessages.TokenString(op) + right);
		}

		private static string Function(Stack<string> stack, DependentFunction function)
		{
			int argCount = function.ArgumentCount;
			string[] args = new string[argCount];
			for (int i = argCount - 1; i >= 0; i--) args[i] = Pop(stack);

			int first = 0;
			string name = function.GetLocation().Name;
			if (function.GetLocation().Index == 255 && argCount > 0) //user defined function: the first argument is its name.
			{
				name = args[0];
				first = 1;
			}

			StringBuilder result = new StringBuilder(name);
			result.Append(TFormulaMessages.TokenString(TFormulaToken.fmOpenParen));
			for (int i = first; i < argCount; i++)
			{
				if (i > first) result.Append(TFormulaMessages.TokenString(TFormulaToken.fmFunctionSep));
				result.Append(args[i]);
			}
			result.Append(TFormulaMessages.TokenString(TFormulaToken.fmCloseParen));
			return result.ToString();
		}

		private static string QuotedString(string s)
		{
			string quote = TFormulaMessages.TokenString(TFormulaToken.fmStr);
			return quote + (s == null ? string.Empty : s.Replace(quote, quote + quote)) + quote;
		}

		private static string ArrayText(object[,] values)
		{
			StringBuilder result = new StringBuilder(TFormulaMessages.TokenString(TFormulaToken.fmOpenArray));
			if (values != null)
			{
				for (int r = 0; r < values.GetLength(0); r++)
				{
					if (r > 0) result.Append(TFormulaMessages.TokenString(TFormulaToken.fmArrayRowSep));
					for (int c = 0; c < values.GetLength(1); c++)
					{
						if (c > 0) result.Append(TFormulaMessages.TokenString(TFormulaToken.fmArrayColSep));
						result.Append(ValueText(values[r, c]));
					}
				}
			}
			result.Append(TFormulaMessages.TokenString(TFormulaToken.fmCloseArray));
			return result.ToString();
		}

		private static string ValueText(object value)
		{
			if (value is string) return QuotedString((string)value);
			if (value is bool) return TFormulaMessages.TokenString((bool)value ? TFormulaToken.fmTrue : TFormulaToken.fmFalse);
			if (value is TFlxFormulaErrorValue) return TFormulaMessages.ErrString((TFlxFormulaErrorValue)value);
			if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static string CellText(CellReference cell, int row, int col)
		{
			return new TCellAddress(cell.ResolveRow(row) + 1, cell.ResolveColumn(col) + 1, cell.rowRelative, cell.columnRelative).CellRef;
		}

		private static string AreaText(AreaReference area, int row, int col)
		{
			return new TCellAddress(area.ResolveFirstRow(row) + 1, area.ResolveFirstColumn(col) + 1, area.firstRowRelative, area.firstColumnRelative).CellRef
				+ TFormulaMessages.TokenString(TFormulaToken.fmRangeSep)
				+ new TCellAddress(area.ResolveSecondRow(row) + 1, area.ResolveSecondColumn(col) + 1, area.secondRowRelative, area.secondColumnRelative).CellRef;
		}

		private static string NameText(int nameIndex, ISheetAccess sheet)
		{
			if (sheet != null && sheet.GetGlobals() != null)
			{
				NamedRangeList names = sheet.GetGlobals().GetNamedRanges();
				if (names != null && nameIndex >= 1 && nameIndex <= names.Count) return names[nameIndex - 1].get_Name();
			}
			return TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrName);
		}

		/// <summary>"Sheet1!" or "'Sheet 1:Sheet 3'!" for the sheets the extern sheet entry xti points at.</summary>
		private static string SheetPrefix(int xti, ISheetAccess sheet)
		{
			if (sheet == null || sheet.Workbook == null || sheet.GetGlobals() == null) return string.Empty;
			ExternSheetTable externSheets = sheet.GetGlobals().GetExternSheets();
			if (externSheets == null || !externSheets.IsInternalSheet(xti)) return string.Empty;

			IndexPair sheets = externSheets.GetSheetRange(xti);
			if (sheets.First < 0 || sheets.First >= sheet.Workbook.SheetCount) return TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef);
			string name = sheet.Workbook.GetSheetName(sheets.First + 1);
			if (sheets.Last != sheets.First && sheets.Last >= 0 && sheets.Last < sheet.Workbook.SheetCount)
				name += TFormulaMessages.TokenString(TFormulaToken.fmRangeSep) + sheet.Workbook.GetSheetName(sheets.Last + 1);

			if (NeedsQuotes(name))
			{
				string quote = TFormulaMessages.TokenString(TFormulaToken.fmSingleQuote);
				name = quote + name.Replace(quote, quote + quote) + quote;
			}
			return name + TFormulaMessages.TokenString(TFormulaToken.fmExternalRef);
		}

		private static bool NeedsQuotes(string name)
		{
			if (name.Length == 0 || char.IsDigit(name[0])) return true;
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != ':') return true;
			}
			return false;
		}
	}
}
