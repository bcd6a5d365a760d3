/*
 * Converts the binary token array of a cell formula into a ParsedTokens list of formula nodes.
 * Parse checks bounds, then Evaluate walks the bytes one token at a time. It dispatches on the
 * value-class form of each token id to Add* helpers, which append nodes to a TokenList and advance
 * the position past that token's operands. Array constants and area lists come from a second
 * cursor, arrayPos, which starts right after the token bytes. While walking, an IndexMap records
 * byte offset to token index, and ConvertTokens finally rewrites jump and subexpression offsets
 * into token indexes. The conversion flags and formulaOptions live in fields set at the start of
 * each Parse call and read by the helpers.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	using CellReference = Support.CellReference;
	/// <summary>
	/// Class to parse Excel 95/97 formulas.
	/// </summary>
	internal class FormulaTokenParser
	{
		/// <summary>
		/// Set per Parse call: the first makes 3D references become fixed-offset nodes, and the
		/// second makes table tokens become constant error references.
		/// </summary>
		private bool convertPtgMemAreaBasedOnXls2007;
		private bool convertPtgMemFuncBasedOnXls2007;

		private FormulaOptions formulaOptions;

		public FormulaTokenParser()
		{
		}

		/// <summary>
		/// The token bytes run from cellExtraFlags up to cellExtraFlags+tokenArraySize; the bytes
		/// after that hold array and area data. Errors report the cell as 1-based row+1, col+1.
		/// </summary>
		public ParsedTokens Parse(NamedRangeList xls, int row, int col, byte[] data, int cellExtraFlags, int tokenArraySize, bool convertPtgMemAreaBasedOnXls2007, out bool containsNewFunctions, out bool ExtraClosingBraces, bool convertPtgMemFuncBasedOnXls2007, FormulaOptions formulaOptions)
		{
			containsNewFunctions = false;
			ExtraClosingBraces = false;
			this.convertPtgMemAreaBasedOnXls2007 = convertPtgMemAreaBasedOnXls2007;
			this.convertPtgMemFuncBasedOnXls2007 = convertPtgMemFuncBasedOnXls2007;

			TokenList result = new TokenList();
			this.formulaOptions = formulaOptions;

			if (!Evaluate(result, xls, data, cellExtraFlags, cellExtraFlags+tokenArraySize, ref containsNewFunctions, ref ExtraClosingBraces))
			{
				// In recovery mode, a bad token array becomes an empty formula (traced when
				// tracing is on) instead of an exception.
				if (xls.Workbook.get_Workbook().RecoveryMode)
				{
					if (FlexCelTrace.Enabled) FlexCelTrace.Write(new TRecoveryInvalidFormulaTokens(ErrorHandler.GetString(XlsErr.RecoveryInvalidFmla), xls.Workbook.get_Workbook().ActiveFileName));

					return new ParsedTokens(new FormulaNode[0]);
				}
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, row + 1, col + 1, 0);
			}

			return result.ToTokenStream();
		}

		/// <summary>
		/// Discards both out flags and passes false for the function-conversion flag.
		/// </summary>
		internal ParsedTokens Parse(NamedRangeList xls, int row, int col, byte[] data, int cellExtraFlags, int tokenArraySize, bool convertPtgMemAreaBasedOnXls2007, FormulaOptions formulaOptions)
		{
			bool unused, unused2;
			return Parse(xls, row, col, data, cellExtraFlags, tokenArraySize, convertPtgMemAreaBasedOnXls2007, out unused, out unused2, false, formulaOptions);
		}

		protected static void AddToken(TokenList result, FormulaNode t)
		{
			result.Add(t);
		}

		protected static void AddInteger(TokenList a, int b)
		{
			AddToken(a, new IntegerNode(b));
		}

		protected static void AddNumber(TokenList a, double b)
		{
			AddToken(a, new NumberNode(b));
		}

		protected static void AddText(TokenList a, string b)
		{
			AddToken(a, new StringNode(b, null, false));
		}

		protected static void AddBoolean(TokenList a, bool b)
		{
			AddToken(a, new BooleanNode(b));
		}

		protected static void AddError(TokenList a, FlexCel.Core.TFlxFormulaErrorValue b)
		{
			AddToken(a, new ErrorNode(b));
		}

		protected static void AddEmpty(TokenList a)
		{
			AddToken(a, EmptyArgumentNode.Instance);
		}


		#region Area

		protected static void AddCellRef(TokenList a, FontIndex b, int c, int d)
		{
			// Column is the low byte of d; the two flags are true when bits 0x8000 and 0x4000 of d
			// are clear, the same layout DecodeRelativeReference uses.
			AddToken(a, new CellReference(b, IndexLimits.GetMaxRowIndex(c), IndexLimits.GetMaxColIndex(d & 0xFF), (d & 0x8000) == 0, (d & 0x4000) == 0));
		}

		/// <summary>
		/// Absolute parts go through IndexLimits; relative parts are signed offsets, 16 bits for
		/// the row and 8 bits for the column. Example: rng1=0xFFFF, rng2=0xC0FE sets both bits, so
		/// absRow and absCol are false, up=(short)0xFFFF=-1 and left=(sbyte)0xFE=-2.
		/// </summary>
		private static void DecodeRelativeReference(int rng1, int rng2, out bool absRow, out bool absCol, out int up, out int left)
		{
			absRow = (rng2 & 0x8000) == 0;
			absCol = (rng2 & 0x4000) == 0;
			up = absRow ? IndexLimits.GetMaxRowIndex(rng1) : (short)(rng1);
			left = absCol ? IndexLimits.GetMaxColIndex(rng2 & 0xFF) : (sbyte)(rng2 & 0xFF);
		}

		protected static void AddRelativeCellRef(TokenList a, FontIndex rt, int rw, int col1)
		{
			bool absRow;
			bool absCol;
			int row;
			int column;
			DecodeRelativeReference(rw, col1, out absRow, out absCol, out row, out column);

			AddToken(a, new RelativeCellReference(rt, row, column, absRow, absCol, ProtectionKind.RelativeReference));
		}

		/// <summary>
		/// Arguments come in stream order: first row, second row, first column word, second column
		/// word. Each column word supplies its own column byte and flags.
		/// </summary>
		protected static void AddAreaRef(TokenList a, FontIndex b, int rw, int col1, int col2, int rng3)
		{
			AddToken(a, new AreaReference(b, IndexLimits.GetMaxRowIndex(rw), IndexLimits.GetMaxColIndex(col2 & 0xFF), (col2 & 0x8000) == 0, (col2 & 0x4000) == 0, IndexLimits.GetMaxRowIndex(col1), IndexLimits.GetMaxColIndex(rng3 & 0xFF), (rng3 & 0x8000) == 0, (rng3 & 0x4000) == 0));
		}

		/// <summary>
		/// Used for relative areas: (first row, first column word) and (second row, second column
		/// word) are decoded separately as signed offsets.
		/// </summary>
		protected static void AddArea3dRef(TokenList a, FontIndex b, int rw, int col1, int col2, int rng3)
		{
			bool absRow;
			bool absCol;
			int row;
			int column;
			DecodeRelativeReference(rw, col2, out absRow, out absCol, out row, out column);

			bool absRow2;
			bool absCol2;
			int row2;
			int column2;
			DecodeRelativeReference(col1, rng3, out absRow2, out absCol2, out row2, out column2);

			AddToken(a, new RelativeAreaReference(b, row, column, absRow, absCol, row2, column2, absRow2, absCol2, ProtectionKind.RelativeReference));
		}

		private void AddSheetCellRef(TokenList a, FontIndex rt, int rw, int col1, int col2)
		{
			// With the flag set, rw is kept as the sheet index and row/column are decoded as
			// relative offsets; otherwise they are clamped as absolute indexes.
			if (convertPtgMemAreaBasedOnXls2007)
			{
				bool absRow;
				bool absCol;
				int row;
				int column;
				DecodeRelativeReference(col1, col2, out absRow, out absCol, out row, out column);

				AddToken(a, new FixedOffsetReference(rt, rw, row, column, absRow, absCol, ProtectionKind.RelativeReference));
				return;
			}

			AddToken(a, new OffsetReference(rt, rw, IndexLimits.GetMaxRowIndex(col1), IndexLimits.GetMaxColIndex(col2 & 0xFF), (col2 & 0x8000) == 0, (col2 & 0x4000) == 0));
		}

		private void AddSheetAreaRef(TokenList a, FontIndex rt, int rw, int col1, int col2, int col3, int rng4)
		{
			if (convertPtgMemAreaBasedOnXls2007)
			{
				bool absRow;
				bool absCol;
				int row;
				int column;
				DecodeRelativeReference(col1, col3, out absRow, out absCol, out row, out column);

				bool absRow2;
				bool absCol2;
				int row2;
				int column2;
				DecodeRelativeReference(col2, rng4, out absRow2, out absCol2, out row2, out column2);

				AddToken(a, new FixedOffsetAreaReference(rt, rw, row, column, absRow, absCol, row2, column2, absRow2, absCol2, ProtectionKind.RelativeReference));
				return;
			}

			AddToken(a, new OffsetAreaReference(rt, rw, IndexLimits.GetMaxRowIndex(col1), IndexLimits.GetMaxColIndex(col3 & 0xFF), (col3 & 0x8000) == 0, (col3 & 0x4000) == 0, IndexLimits.GetMaxRowIndex(col2), IndexLimits.GetMaxColIndex(rng4 & 0xFF), (rng4 & 0x8000) == 0, (rng4 & 0x4000) == 0));
		}
		#endregion

		/// <summary>
		/// Only the intersection, union and range operators map to shared instances; any other id
		/// becomes TooComplexFormula.
		/// </summary>
		protected static void AddSpecialToken(TokenList a, FontIndex b)
		{
			FontIndex exF = b;
			switch (exF)
			{
				case FontIndex.ptgIsect:
					AddToken(a, RangeIntersection.Instance);
					break;
				case FontIndex.ptgUnion:
					AddToken(a, ReferenceListUnion.Instance);
					break;
				case FontIndex.ptgRange:
					AddToken(a, RangeUnion.Instance);
					break;
				default:
					AddToken(a, new TooComplexFormula(2, b));
					break;
			}
		}

		protected static void AddOperator(TokenList a, TOperator c)
		{
			AddToken(a, TokenList.OperatorToken(c));
		}

		protected static void AddFunction(TokenList a, FontIndex rt, FunctionInfo f, byte minArgCount, FormulaOptions options)
		{
			FormulaNode t = TokenList.CreateToken(rt, f, minArgCount, options);
			AddToken(a, t);
		}

		private void AddTableToken(TokenList a, int rw, int col)
		{
			if (convertPtgMemFuncBasedOnXls2007)
			{
				AddToken(a, new ConstantErrorReference(rw, col));
				return;
			}

			AddToken(a, new WhatIfTableReference(rw, col));
		}

		private static void AddExpToken(TokenList a, int rw, int col)
		{
			AddToken(a, new IntegerPairOperand(rw, col));
		}


		#region Evaluate

		private bool Evaluate(TokenList result, NamedRangeList xls, byte[] data, int ptrStart, int ptrEnd, ref bool containsNewFunctions, ref bool extraClosingBraces)
		{
			// Rejects spans that are negative, reversed or past the data before reading any byte.
			if (ptrStart < 0 || ptrEnd < ptrStart || ptrEnd > data.Length) return false;
			int pos = ptrStart;
			int end = ptrEnd;
			// Array and area-list data are read from here onward, after the last token byte, and
			// consumed in the order their tokens appear.
			int arrayPos = end;
			IndexMap positions = new IndexMap();

			for (; pos < end; pos++)
			{
				// Maps the byte offset of each token id to the count of nodes emitted before it;
				// jump targets stored as byte offsets are resolved through this map.
				positions.Add(pos, result.Count);
				byte ptg = data[pos];

				// Dispatch uses the value-class form, while nodes receive the raw ptg so its class
				// is preserved.
				FontIndex pctg = FormulaNode.ToValueClass((FontIndex)ptg);
				TUnsupportedFormulaErrorType error = TUnsupportedFormulaErrorType.FormulaTooComplex;
				string errorSubType = null;
				if (!Evaluate(result, positions, xls, pctg, (FontIndex)ptg, data, ref pos, ref arrayPos, ref error, ref errorSubType, ref containsNewFunctions, ref extraClosingBraces))
				{
					// Any unreadable token discards every node produced so far.
					result.Clear();
					return false;
				}
			}

			// Extra entry for the byte just past the last token, so a jump to the end maps to
			// result.Count.
			positions.Add(pos, result.Count);
			ConvertTokens(result, positions);
			return true;
		}

		/// <summary>
		/// Each case advances pos only by its operand length; the outer loop's pos++ skips the id
		/// byte. Example: an integer token occupies 3 bytes, pos += 2 plus the loop's increment
		/// lands on the next id.
		/// </summary>
		private bool Evaluate(TokenList Pr, IndexMap positions, NamedRangeList xls, FontIndex pctg, FontIndex ptg, byte[] data, ref int pos, ref int arrayPos, ref TUnsupportedFormulaErrorType error, ref string errorSubType, ref bool containsNewFunctions, ref bool extraClosingBraces)
		{
			FontIndex exF = pctg;
			switch (exF)
			{
				case FontIndex.ptgExp:
					AddExpToken(Pr, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 3));
					pos += 4;
					break;
				case FontIndex.ptgTbl:
					AddTableToken(Pr, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 3));
					pos += 4;
					break;

				case FontIndex.ptgAdd:
				case FontIndex.ptgSub:
				case FontIndex.ptgMul:
				case FontIndex.ptgDiv:
				case FontIndex.ptgPower:
				case FontIndex.ptgConcat:
				case FontIndex.ptgLT:
				case FontIndex.ptgLE:
				case FontIndex.ptgEQ:
				case FontIndex.ptgGE:
				case FontIndex.ptgGT:
				case FontIndex.ptgNE:
				case FontIndex.ptgUPlus:
				case FontIndex.ptgUMinus:
				case FontIndex.ptgPercent:
					// The cast relies on TOperator sharing the numeric values of these ptg ids.
					AddOperator(Pr, (TOperator)pctg);
					break;
				case FontIndex.ptgMissArg:
					AddEmpty(Pr);
					break;
				case FontIndex.ptgIsect:
					AddSpecialToken(Pr, pctg);
					break;
				case FontIndex.ptgUnion:
					AddSpecialToken(Pr, pctg);
					break;
				case FontIndex.ptgRange:
					AddSpecialToken(Pr, pctg);
					break;
				case FontIndex.ptgParen:
					AddToken(Pr, MissingArgumentToken.Instance);
					break;

				case FontIndex.ptgStr:
					{
						long bytesRead = 0;
						string s = null;
						XlsStringCodec.ReadXlsString(false, data, pos + 1, false, 0, ref s, ref bytesRead);
						AddText(Pr, s);
						// bytesRead covers the whole stored string, header included.
						pos += (int)bytesRead;
						break;
					}

				case FontIndex.ptgAttr:
					{
						int skip = 0;
						if (!readAttr(Pr, data, pos + 1, ref skip))
						{
							return false;
						}
						pos += skip;
						break;
					}

				case (FontIndex)0x18: //the label of a natural language formula (ptgElf*, 6 bytes): it adds no token.
					pos += 5;
					break;

				case FontIndex.ptgSheet:
					// Sheet begin/end tokens fail the whole parse.
					return false;
				case FontIndex.ptgEndSheet:
					return false;

				case FontIndex.ptgErr:
					AddError(Pr, (TFlxFormulaErrorValue)data[pos + 1]);
					pos += 1;
					break;
				case FontIndex.ptgBool:
					AddBoolean(Pr, data[pos + 1] == 1);
					pos += 1;
					break;
				case FontIndex.ptgInt:
					AddInteger(Pr, ByteBufferHelper.ReadUInt16(data, pos + 1));
					pos += 2;
					break;
				case FontIndex.ptgNum:
					AddNumber(Pr, BitConverter.ToDouble(data, pos + 1));
					pos += 8;
					break;

				case FontIndex.ptgArray:
					{
						// The 7 bytes after the id are skipped; the values come from arrayPos,
						// which ReadArray advances past this array.
						ArrayNode array = ReadArray(ptg, data, ref arrayPos);
						if (array == null)
							return false;
						AddToken(Pr, array);
						pos += 7;
						break;
					}

				case FontIndex.ptgFunc:
					{
						// Fixed-argument function: the argument count comes from the function
						// table, and an unknown index fails the parse.
						int fmlaFunction = ByteBufferHelper.ReadUInt16(data, pos + 1);
						bool exists;
						FunctionInfo func = FunctionDataSource.GetData(fmlaFunction, out exists);

						if (!exists)
							return false;

						AddFunction(Pr, ptg, func, (byte)func.MinArgCount, formulaOptions);
						pos += 2;
						break;
					}
				case FontIndex.ptgFuncVar:
					{
						int FmlaFunction = ByteBufferHelper.ReadUInt16(data, pos + 2);
						bool Extist;
						FunctionInfo func = FunctionDataSource.GetData(FmlaFunction, out Extist);

						if (!Extist)
							return false;

						if (func.Index == 344)
						{
							containsNewFunctions = true;
						}

						// Only the low 7 bits of the first operand byte are the argument count:
						// for example, 0x83 gives 3.
						int argCount = data[pos + 1] & 0x7f;
						if (func.Index == 255)
						{
							// May swap func for the named function and lower argCount by one,
							// after removing the name token.
							ConvertPtgFuncFromShared(Pr, ref argCount, xls, ref func, positions, ref extraClosingBraces);
						}

						AddFunction(Pr, ptg, func, (byte)argCount, formulaOptions);
						pos += 3;
						break;
					}
				case FontIndex.ptgName:
					AddToken(Pr, new NamedReferenceBase(ptg, ByteBufferHelper.ReadUInt16(data, pos + 1)));
					pos += 4;
					break;
				case FontIndex.ptgNameX:
					AddToken(Pr, new SheetNamedReference(ptg, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 3)));
					pos += 6;
					break;

				case FontIndex.ptgRef:
				case FontIndex.ptgRefErr:
					AddCellRef(Pr, ptg, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 2 + 1));
					pos += 4;
					break;
				case FontIndex.ptgRefN:
					AddRelativeCellRef(Pr, ptg, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 2 + 1));
					pos += 4;
					break;
				case FontIndex.ptgArea:
				case FontIndex.ptgAreaErr:
					AddAreaRef(Pr, ptg, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 2 + 1), ByteBufferHelper.ReadUInt16(data, pos + 4 + 1), ByteBufferHelper.ReadUInt16(data, pos + 6 + 1));
					pos += 8;
					break;
				case FontIndex.ptgAreaN:
					AddArea3dRef(Pr, ptg, ByteBufferHelper.ReadUInt16(data, pos + 1), ByteBufferHelper.ReadUInt16(data, pos + 2 + 1), ByteBufferHelper.ReadUInt16(data, pos + 4 + 1), ByteBufferHelper.ReadUInt16(data, pos + 6 + 1));
					pos += 8;
					break;

				case FontIndex.ptgMemArea:
					{
						int size;
						CellBounds[] areas = ReadAreaList(data, arrayPos, out size);
						if (areas == null)
							return false;
						// Stores the byte offset just past this subexpression: pos + 1 + 6-byte
						// header + length. For example, pos 10 with length 20 gives 37, which
						// ConvertTokens later maps to a token index.
						AddToken(Pr, new ArrayOperand(ptg, areas, pos + 1 + 6 + ByteBufferHelper.ReadUInt16(data, pos + 1 + 4)));
						arrayPos += size;
						pos += 6;
						break;
					}
				case FontIndex.ptgMemErr:
					AddToken(Pr, new ErrorOperand(ptg, (TFlxFormulaErrorValue)data[pos + 1], pos + 1 + 6 + ByteBufferHelper.ReadUInt16(data, pos + 1 + 4)));
					pos += 6;
					break;
				case FontIndex.ptgMemNoMem:
					AddToken(Pr, new NameOperand(ptg, pos + 1 + 6 + ByteBufferHelper.ReadUInt16(data, pos + 1 + 4)));
					pos += 6;
					break;
				case FontIndex.ptgMemFunc:
					// These memory tokens have only a 2-byte length, so the end offset is pos + 1
					// + 2 + length.
					AddToken(Pr, new FunctionOperand(ptg, pos + 1 + 2 + ByteBufferHelper.ReadUInt16(data, pos + 1)));
					pos += 2;
					break;
				case FontIndex.ptgMemAreaN:
					AddToken(Pr, new SheetOperand(ptg, pos + 1 + 2 + ByteBufferHelper.ReadUInt16(data, pos + 1)));
					pos += 2;
					break;
				case FontIndex.ptgMemNoMemN:
					AddToken(Pr, new RangeOperand(ptg, pos + 1 + 2 + ByteBufferHelper.ReadUInt16(data, pos + 1)));
					pos += 2;
					break;

				case FontIndex.ptgRef3d:
				case FontIndex.ptgRefErr3d:
					{
						// Operand order in the stream is sheet index, row, column word; they are
						// read out of order here but passed in that order.
						int Col = ByteBufferHelper.ReadUInt16(data, pos + 4 + 1);
						int Ixti = ByteBufferHelper.ReadUInt16(data, pos + 1);
						int Row = ByteBufferHelper.ReadUInt16(data, pos + 2 + 1);
						AddSheetCellRef(Pr, ptg, Ixti, Row, Col);
						pos += 6;
						break;
					}
				case FontIndex.ptgArea3d:
				case FontIndex.ptgAreaErr3d:
					{
						int Ixti = ByteBufferHelper.ReadUInt16(data, pos + 1);
						int Row1 = ByteBufferHelper.ReadUInt16(data, pos + 2 + 1);
						int Row2 = ByteBufferHelper.ReadUInt16(data, pos + 4 + 1);
						int Col1 = ByteBufferHelper.ReadUInt16(data, pos + 6 + 1);
						int Col2 = ByteBufferHelper.ReadUInt16(data, pos + 8 + 1);
						AddSheetAreaRef(Pr, ptg, Ixti, Row1, Row2, Col1, Col2);
						pos += 10;
						break;
					}

				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// Walks back from the end over argCount argument expressions and reads the token that
		/// precedes them. Only a workbook-level name with a 1-based index within xls.Count is
		/// considered. When that name starts with "_xlfn." in any case and the rest names a known
		/// function, that function replaces func, and the name token is removed from result.
		/// </summary>
		private void ConvertPtgFuncFromShared(TokenList result, ref int argCount, NamedRangeList xls, ref FunctionInfo func, IndexMap positions, ref bool extraClosingBraces)
		{
			ParsedTokens tokens = result.ToTokenStream();
			tokens.RewindToEnd();
			int i;
			for (i = 0; i < argCount; i++)
			{
				tokens.ExecuteLast();
			}
			tokens.StepBack();

			NamedReferenceBase nameToken = tokens.MoveNext() as NamedReferenceBase;
			if (nameToken is SheetNamedReference) return;
			if (nameToken == null) return;
			if (nameToken.NameIndex <= 0 || nameToken.NameIndex > xls.Count) return;

			string name = xls[nameToken.NameIndex - 1].get_Name();
			if (name.StartsWith("_xlfn.", StringComparison.InvariantCultureIgnoreCase))
			{
				FunctionInfo newFunc = FunctionDataSource.GetData(name.Substring("_xlfn.".Length));
				if (newFunc != null)
				{
					if (newFunc.Index == 515)
					{
						extraClosingBraces = true;
					}
					func = newFunc;
					int position = tokens.GetPosition();
					result.RemoveAt(position);
					// Keeps the byte-to-token map aligned after the removal, so jump targets
					// beyond it still point at the right nodes.
					positions.DecrementAbove(position);
					// The removed name was counted as an argument, so the count drops by one.
					argCount = argCount - 1;
				}
			}
		}

		#endregion


		#region Variant types.

		/// <summary>
		/// Layout: a 2-byte count, then 8 bytes per area in the order Left, Right, Top, Bottom.
		/// size = 2 + 8*count, so 3 areas use 26 bytes. The long multiply keeps a huge count from
		/// wrapping before the length check.
		/// </summary>
		private CellBounds[] ReadAreaList(byte[] data, int pos, out int size)
		{
			size = 0;
			if (pos < 0 || pos + 2 > data.Length) return null;
			int count = ByteBufferHelper.ReadUInt16(data, pos);
			pos += 2;
			if ((long)count * 8 > data.Length - pos) return null;
			size = 2 + count * 8;

			CellBounds[] res = new CellBounds[count];
			for (int i = 0; i < count; i++)
			{
				res[i].Left = ByteBufferHelper.ReadUInt16(data, pos);
				pos += 2;
				res[i].Right = ByteBufferHelper.ReadUInt16(data, pos);
				pos += 2;
				res[i].Top = ByteBufferHelper.ReadUInt16(data, pos);
				pos += 2;
				res[i].Bottom = ByteBufferHelper.ReadUInt16(data, pos);
				pos += 2;
			}
			return res;
		}

		private static ArrayNode ReadArray(FontIndex rt, byte[] data, ref int pos)
		{
			// Header: 1 byte for columns-1 and 2 bytes for rows-1, so bytes 0x02 and 0x0001 give 3
			// columns by 2 rows. Elements are read row by row. Each element needs 9 bytes unless
			// it is a string, whose length is read as it goes.
			if (pos < 0 || pos + 3 > data.Length) return null;
			int cols = data[pos] + 1;
			int rows = ByteBufferHelper.ReadUInt16(data, pos + 1) + 1;

			pos += 1 + 2;
			if ((long)rows * cols > data.Length - pos) return null;
			object[,] expr = new object[rows, cols];
			for (int r = 0; r < rows; r++)
			{
				for (int c = 0; c < cols; c++)
				{
					if (pos >= data.Length || (data[pos] != 0x02 && data.Length - pos < 9)) return null;
					expr[r, c] = ReadVariant(data, ref pos);
				}
			}

			return new ArrayNode(rt, expr);
		}

		private static TFlxFormulaErrorValue ReadErrorValue(byte value)
		{
			return (TFlxFormulaErrorValue)value;
		}

		private static bool ReadBoolean(byte value)
		{
			if (value == 0) return false;
			return true;
		}

		/// <summary>
		/// Every element except a string takes a type byte plus 8 bytes; Boolean and error keep
		/// only the first of those 8. An unknown type throws.
		/// </summary>
		private static object ReadVariant(byte[] data, ref int pos)
		{
			byte valueType = data[pos];
			pos++;

			switch (valueType)
			{
				case 0x00: //Empty
					pos += 8;
					return null;
				case 0x01: //Double
					pos += 8;
					return BitConverter.ToDouble(data, pos - 8);
				case 0x02: //String
					{
						long bytesRead = 0;
						string s = null;
						XlsStringCodec.ReadXlsString(true, data, pos, false, 0, ref s, ref bytesRead);
						pos += (int)bytesRead;
						return s;
					}
				case 0x04: //Boolean
					pos += 8;
					return ReadBoolean(data[pos - 8]);
				case 0x10: //Error code
					pos += 8;
					return ReadErrorValue(data[pos - 8]);
				default:
					ErrorHandler.ThrowException(XlsErr.ErrUnknownArrayElement, valueType);
					return string.Empty;
			}
		}

		private static int[] readFuncGroups(byte[] data, int pos, int refbase)
		{
			// A count word n yields n+1 offsets, each added to refbase: for example, count 2 reads
			// three offsets.
			int[] res = new int[ByteBufferHelper.ReadUInt16(data, pos) + 1];
			for (int i = 0; i < res.Length; i++)
			{
				res[i] = refbase + ByteBufferHelper.ReadUInt16(data, pos + 2 * (i + 1));
			}
			return res;
		}

		/// <summary>
		/// skip starts at 3 (flag byte plus a 2-byte word). Flags are tested in a fixed order and
		/// the first match wins, so bit 0x40 is checked before bit 1 even though the whitespace
		/// case also reads bit 1. Jump targets become absolute byte offsets relative to pos + skip.
		/// </summary>
		private bool readAttr(TokenList result, byte[] data, int pos, ref int skip)
		{
			skip = 2 + 1;
			if (pos < 0 || pos + 3 > data.Length) return false;
			if ((data[pos] & 0x10) == 0x10)
			{
				AddToken(result, WildcardOperand.Instance);
				return true;
			}
			if ((data[pos] & 0x40) == 0x40)
			{
				AddToken(result, formulaOptions.CreateWhitespaceToken((CellAlignmentKind)data[pos + 1], data[pos + 2], (data[pos] & 1) == 1));
				return true;
			}
			if ((data[pos] & 1) == 1)
			{
				AddToken(result, NullConstant.Instance);
				return true;
			}
			if ((data[pos] & 2) == 2)
			{
				AddToken(result, new SmallIntegerConstant(pos + skip + ByteBufferHelper.ReadUInt16(data, pos + 1)));
				return true;
			}
			if ((data[pos] & 4) == 4)
			{
				int groupCount = ByteBufferHelper.ReadUInt16(data, pos + 1);
				if ((long)pos + 2 * groupCount + 5 > data.Length) return false;
				// A choose-style attribute also carries count+1 offsets of 2 bytes each, which all
				// have to be skipped.
				skip += (groupCount + 1) * 2;
				AddToken(result, new IntegerArrayConstant(readFuncGroups(data, pos + 1, pos + 3)));
				return true;
			}
			if ((data[pos] & 8) == 8 || data[pos] == 0)
			{
				// Zero flags take this branch too, and the target is one byte further than in the
				// bit-2 case.
				AddToken(result, new IntegerConstant(1 + pos + skip + ByteBufferHelper.ReadUInt16(data, pos + 1)));
				return true;
			}

			// Any other flag combination adds no token but still skips 3 bytes.
			return true;
		}

		/// <summary>
		/// Replaces the byte offsets held by jump constants, jump tables and indexed operands with
		/// token indexes from refs. This runs after all tokens are read, because targets can lie
		/// ahead of the token that uses them.
		/// </summary>
		private void ConvertTokens(TokenList result, IndexMap refs)
		{
			for (int i = result.Count - 1; i >= 0; i--)
			{
				IntegerConstant goTo = result[i] as IntegerConstant;
				if (goTo != null)
				{
					goTo.Value = refs[goTo.Value];
				}
				else
				{
					IntegerArrayConstant goToChoose = result[i] as IntegerArrayConstant;
					if (goToChoose != null)
					{
						for (int r = 0; r < goToChoose.Values.Length; r++) goToChoose.Values[r] = refs[goToChoose.Values[r]];
					}
					else
					{
						IndexedOperand goToSum = result[i] as IndexedOperand;
						if (goToSum != null)
						{
							goToSum.Index = refs[goToSum.Index];
						}
					}
				}
			}
		}
		#endregion
	}
}
