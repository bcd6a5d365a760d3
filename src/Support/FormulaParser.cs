/*
 * Turns formula text into a token list for a workbook by acting as the callback side of
 * FormulaParserBase. ParseFormula in the base class walks the text and calls the Push* overrides,
 * and each one appends a FormulaNode. ConvertOperand and CanIntersect reread the last operand
 * pushed so its class bits can be changed to Ref, Value or Array after the fact. Parse creates the
 * token list, runs the base parser, turns the list into a ParsedTokens stream and then drops the
 * list. The flags set by the constructors and SetOffsets decide whether references come out as
 * plain, relative or forced onto one external sheet.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// A class to parse a formula.
	/// </summary>
	internal class FormulaParser : FormulaParserBase
	{
		/// <summary>
		/// Token buffer that the Push* methods fill; it is non-null only while Parse is running.
		/// </summary>
		protected TokenList Tokens;
		protected ParsedTokens Result;
		private string formulaText;
		private bool throwOnError;
		/// <summary>
		/// Index in Tokens of the most recent operand, skipping Paren and Attr tokens; -1 means
		/// nothing has been pushed yet.
		/// </summary>
		private int lastTokenIndex;
		private bool useExternalSheet;
		private bool relativeReferences;
		private string externalSheetName;
		private bool hasError;
		/// <summary>
		/// Context info from the workbook, left null when no ExcelFile is given; whitespace tokens,
		/// function tokens and class rewrites all pass it along.
		/// </summary>
		private FormulaOptions context;

		public FormulaParser(ExcelFile excelFile, int editingSheet, bool allowCircularReferences, string formula, bool throwOnError)
			: base(excelFile, allowCircularReferences, formula, TFmReturnType.Value, false, editingSheet)
		{
			formulaText = formula;
			this.throwOnError = throwOnError;
			// The other constructors also leave relativeReferences, useExternalSheet and
			// defaultAbsolute at their defaults.
			if (excelFile != null) context = excelFile.GetContextInfo();
		}

		public FormulaParser(ExcelFile excelFile, int editingSheet, bool allowCircularReferences, string formula, bool throwOnError, bool relativeReferences)
			: this(excelFile, editingSheet, allowCircularReferences, formula, throwOnError)
		{
			this.relativeReferences = relativeReferences;
		}

		public FormulaParser(ExcelFile excelFile, int editingSheet, bool allowCircularReferences, string formula, bool throwOnError, bool relativeReferences, bool useExternalSheet, string externalSheetName, TFmReturnType returnType, bool defaultAbsolute)
			: base(excelFile, allowCircularReferences, formula, returnType, false, editingSheet)
		{
			formulaText = formula;
			this.throwOnError = throwOnError;
			this.useExternalSheet = useExternalSheet;
			this.externalSheetName = externalSheetName;
			// defaultAbsolute is a base-class field; the shorter constructors do not set it.
			this.defaultAbsolute = defaultAbsolute;
			this.relativeReferences = relativeReferences;
			if (excelFile != null) context = excelFile.GetContextInfo();
		}

		/// <summary>
		/// Either throws right away or, when throwOnError is false, records the failure and pushes
		/// a TooComplexFormula token of the given type so parsing can go on; HasErrorOccurred
		/// reports the flag afterwards.
		/// </summary>
		private void RaiseError(FlxErr err, int type)
		{
			hasError = true;
			if (throwOnError)
			{
				FlxMessages.ThrowException(err, formulaText);
				return;
			}
			AddToken(new TooComplexFormula(type, default(FontIndex)));
		}


		/// <summary>
		/// Absolute coordinates are stored as is, so their base is 0; relative ones are shifted by
		/// the offset from SetOffsets.
		/// </summary>
		private int GetRowBase(bool absolute)
		{
			if (!absolute) return rowBase;
			return 0;
		}

		private int GetColumnBase(bool absolute)
		{
			if (!absolute) return columnBase;
			return 0;
		}

		/// <summary>
		/// Must be called before Parse when relativeReferences is on, because the Push*Reference
		/// methods read rowBase and columnBase as they emit tokens.
		/// </summary>
		public void SetOffsets(int rowOffset, int columnOffset)
		{
			rowBase = rowOffset;
			columnBase = columnOffset;
		}

		internal void ResetState()
		{
			allowUnknownNames = true;
			isR1C1 = false;
		}


		private FontIndex GetLastTokenType()
		{
			return Tokens[lastTokenIndex].GetTokenType();
		}

		/// <summary>
		/// Rewrites the class bits (0x60 mask) of the last operand, but only when the token already
		/// has a class; classless tokens are left unchanged. Example: code 0x24 with Value gives
		/// (0x24 &amp; ~0x60) | 0x40 = 0x44. The token is replaced through WithTokenType rather
		/// than edited in place.
		/// </summary>
		private void SetLastTokenClass(FontIndex ptg, TFmReturnType returnType)
		{
			byte excelecode = (byte)ptg;
			if ((excelecode & 0x60) != 0)
			{
				switch (returnType)
				{
					case TFmReturnType.Ref:
						excelecode = (byte)((excelecode & ~0x60) | 0x20);
						break;
					case TFmReturnType.Value:
						excelecode = (byte)((excelecode & ~0x60) | 0x40);
						break;
					case TFmReturnType.Array:
						excelecode |= 0x60;
						break;
				}
			}
			Tokens[lastTokenIndex] = Tokens[lastTokenIndex].WithTokenType((FontIndex)excelecode, context);
		}

		/// <summary>
		/// Reads the class back from bits 0x60: 0x20 gives Ref, 0x60 gives Array, and anything else
		/// gives Value, except that Range, Isect and Union default to Ref when their class bits are
		/// zero.
		/// </summary>
		private static TFmReturnType GetTokenReturnType(FontIndex ptg)
		{
			TFmReturnType ret = TFmReturnType.Value;
			if (ptg == FontIndex.Range || ptg == FontIndex.Isect || ptg == FontIndex.Union) ret = TFmReturnType.Ref; //They are always Ref.

			switch (((byte)ptg) & 0x60)
			{
				case 0x20:
					ret = TFmReturnType.Ref;
					break;
				case 0x60:
					ret = TFmReturnType.Array;
					break;
			}
			return ret;
		}



		/// <summary>
		/// Called by the base parser when an operand is used in a context that needs a given return
		/// type. Inside a nested array (ArrayLevel &gt; 0) the operand is forced to Array. For
		/// Value, an operand that is already Array is kept when it sits in an intersection.
		/// </summary>
		protected override void ConvertOperand(TFmReturnType returnType, ParseContext referenceType, bool intersection)
		{
			// No operand yet means the formula starts with an operator or something similar; the
			// error reports the character just before the current position, or a space if that
			// position is out of range.
			if (lastTokenIndex < 0)
			{
				char c1 = ' ';
				if (position - 1 >= 0 && position - 1 < formulaText.Length) c1 = formulaText[position - 1];
				FlxMessages.ThrowException(FlxErr.ErrFormulaUnexpectedToken, c1, position, formulaText);
			}
			FontIndex ptg = GetLastTokenType();
			TFmReturnType oldReferenceType = GetTokenReturnType(ptg);


			switch (returnType)
			{
				case TFmReturnType.Ref:
					if (referenceType.InArray && referenceType.ArrayLevel > 0 && oldReferenceType == TFmReturnType.Ref)
					{
						SetLastTokenClass(ptg, TFmReturnType.Array);
					}
					break;
				case TFmReturnType.Value:
					if (referenceType.InArray && referenceType.ArrayLevel > 0)
					{
						SetLastTokenClass(ptg, TFmReturnType.Array);
					}
					else if (!intersection || oldReferenceType != TFmReturnType.Array)
					{
						SetLastTokenClass(ptg, TFmReturnType.Value);
					}
					break;
				case TFmReturnType.Array:
					//Arrays can only stay as arrays.
					SetLastTokenClass(ptg, TFmReturnType.Array);
					break;
				default:
					return;
			}
		}

		/// <summary>
		/// Only a token whose class reads as Ref can take part in an intersection; with no token
		/// yet the answer is false.
		/// </summary>
		protected override bool CanIntersect()
		{
			if (lastTokenIndex < 0) return false;
			FontIndex ptg = GetLastTokenType();
			TFmReturnType oldReferenceType = GetTokenReturnType(ptg);

			return oldReferenceType == TFmReturnType.Ref;
		}

		protected override void PushInt(int value)
		{
			AddToken(new IntegerNode(value));
		}

		/// <summary>
		/// Whole numbers from 0 to 65535 become IntegerNode; anything else becomes NumberNode.
		/// Example: 3.0 gives IntegerNode 3, while 3.5, -1 and 70000 give NumberNode.
		/// </summary>
		protected override void PushValue(double value)
		{
			if (value >= 0 && value <= ushort.MaxValue && (ushort)value == value)
			{
				PushInt((ushort)value);
				return;
			}
			AddToken(new NumberNode(value));
		}

		protected override void PushValue(string value)
		{
			// The last argument is true only when the workbook is not in recovery mode and
			// ErrorOnFormulaConstantTooLong is set in its ErrorActions.
			AddToken(new StringNode(value, formulaText, (!workbook.RecoveryMode && (workbook.ErrorActions & TExcelFileErrorActions.ErrorOnFormulaConstantTooLong) != 0)));
		}

		protected override void PushValue(bool value)
		{
			AddToken(new BooleanNode(value));
		}

		protected override void PushValue(TFlxFormulaErrorValue value)
		{
			AddToken(new ErrorNode(value));
		}

		protected override void PushNameRange(int nameIndex)
		{
			// The stored name index is one-based, so the zero-based index from the base parser
			// gets 1 added.
			AddToken(new NamedReferenceBase(AdjustTokenClass(FontIndex.Name, TFmReturnType.Ref), nameIndex + 1));
		}

		/// <summary>
		/// Handles a call to an external link defined name.
		/// </summary>
		/// <param name="sheetIndex">The sheet index of the external link.</param>
		/// <param name="nameIndex">The name index in the external link.</param>
		protected override void PushNameReference(int sheetIndex, int nameIndex)
		{
			AddToken(new SheetNamedReference(AdjustTokenClass(FontIndex.NameX, TFmReturnType.Ref), sheetIndex, nameIndex + 1));
		}


		/// <summary>
		/// Resolves an external name reference.
		/// </summary>
		/// <param name="sheet">The external sheet.</param>
		/// <param name="formatToResolve">The name to resolve.</param>
		protected override void PushNameReference(string sheet, string formatToResolve)
		{
			bool isSelfReference;
			int prevIndex;

			// isSelfReference is set when the sheet text points back to this workbook; prevIndex
			// then selects the local scope searched below.
			int prevXti = workbook.GetAndCreateLocalSheet(sheet, false, allowUnknownNames, out isSelfReference, out prevIndex);
			int nameIndex = -1;
			if (isSelfReference)
			{
				// A self-reference is resolved against local named ranges first; only when unknown
				// names are allowed does it fall back to GetExternalDefinedNameFromR1C1.
				nameIndex = FindNamedRange(formatToResolve, prevIndex + 1, true);
				if (allowUnknownNames && nameIndex < 0)
				{
					nameIndex = workbook.GetExternalDefinedNameFromR1C1(formatToResolve, prevIndex + 1);
				}
			}
			else
			{
				nameIndex = workbook.GetAndCreateSheetDefinedName(prevXti, formatToResolve);
			}

			if (nameIndex < 0)
			{
				// The message joins the sheet, the external-reference token text and the name, so
				// it shows the reference as it was written.
				FlxMessages.ThrowException(FlxErr.ErrFormulaSheetNotFound, sheet + TokenString(TFormulaToken.fmExternalRef) + formatToResolve);
			}

			PushNameReference(prevXti, nameIndex);

		}

		/// <summary>
		/// Handles a call to a cell reference.
		/// </summary>
		protected override void PushCellReference(int row, int col, bool rowAbsolute, bool colAbsolute)
		{
			// Precedence matters: a forced external sheet wins over relativeReferences, and in
			// that case the relative offset is applied inside PushExternalCell. Example: with
			// rowBase 5 and relativeReferences on, a relative row 8 is stored as 3, while an
			// absolute row 8 stays 8.
			if (useExternalSheet)
			{
				PushExternalCell(externalSheetName, row, col, rowAbsolute, colAbsolute);
				return;
			}

			if (relativeReferences)
			{
				AddToken(new RelativeCellReference(AdjustTokenClass(FontIndex.RefN, TFmReturnType.Ref), row - GetRowBase(rowAbsolute), col - GetColumnBase(colAbsolute), rowAbsolute, colAbsolute, ProtectionKind.Cell));
				return;
			}
			AddToken(new CellReference(AdjustTokenClass(FontIndex.Ref, TFmReturnType.Ref), row, col, rowAbsolute, colAbsolute));
		}

		/// <summary>
		/// Handles a call to an area reference.
		/// </summary>
		protected override void PushAreaReference(int firstRow, int lastRow, int firstCol, int lastCol, bool firstRowAbsolute, bool lastRowAbsolute, bool firstColAbsolute, bool lastColAbsolute)
		{
			if (useExternalSheet)
			{
				PushExternalArea(externalSheetName, firstRow, lastRow, firstCol, lastCol, firstRowAbsolute, lastRowAbsolute, firstColAbsolute, lastColAbsolute);
				return;
			}
			if (relativeReferences)
			{
				// Each corner is shifted on its own, so an area may mix absolute and relative
				// edges.
				AddToken(new RelativeAreaReference(AdjustTokenClass(FontIndex.AreaN, TFmReturnType.Ref), firstRow - GetRowBase(firstRowAbsolute), firstCol - GetColumnBase(firstColAbsolute), firstRowAbsolute, firstColAbsolute, lastRow - GetRowBase(lastRowAbsolute), lastCol - GetColumnBase(lastColAbsolute), lastRowAbsolute, lastColAbsolute, ProtectionKind.Cell));
				return;
			}
			AddToken(new AreaReference(AdjustTokenClass(FontIndex.Area, TFmReturnType.Ref), firstRow, firstCol, firstRowAbsolute, firstColAbsolute, lastRow, lastCol, lastRowAbsolute, lastColAbsolute));
		}

		/// <summary>
		/// Handles a call to a cell in another sheet.
		/// </summary>
		/// <param name="name">Name of the sheet.</param>
		protected override void PushExternalCell(string name, int row, int col, bool rowAbsolute, bool colAbsolute)
		{
			if (relativeReferences)
			{
				AddToken(new FixedOffsetReference(AdjustTokenClass(FontIndex.Ref3d, TFmReturnType.Ref), workbook.GetAndCreateLocalSheet(name, allowUnknownNames), row - GetRowBase(rowAbsolute), col - GetColumnBase(colAbsolute), rowAbsolute, colAbsolute, ProtectionKind.Cell));
				return;
			}

			AddToken(new OffsetReference(AdjustTokenClass(FontIndex.Ref3d, TFmReturnType.Ref), workbook.GetAndCreateLocalSheet(name, allowUnknownNames), row, col, rowAbsolute, colAbsolute));
		}


		/// <summary>
		/// Handles a call to an unknown sheet name.
		/// </summary>
		protected override void PushUnknownName(string name)
		{
			AddToken(new OffsetReference(AdjustTokenClass(FontIndex.RefErr3d, TFmReturnType.Ref), workbook.GetAndCreateLocalSheet(name, allowUnknownNames), 0, 0, false, false));
		}

		/// <summary>
		/// Handles a call to a reference error.
		/// </summary>
		protected override void PushReferenceError()
		{
			if (useExternalSheet)
			{
				// With a forced external sheet the error has to be a 3D error token, so it goes
				// through PushUnknownName with an empty sheet name.
				PushUnknownName("");
				return;
			}
			AddToken(new CellReference(AdjustTokenClass(FontIndex.RefErr, TFmReturnType.Ref), 0, 0, false, false));
		}

		/// <summary>
		/// Handles a call to an area in another sheet.
		/// </summary>
		/// <param name="name">Name of the sheet.</param>
		protected override void PushExternalArea(string name, int firstRow, int lastRow, int firstCol, int lastCol, bool firstRowAbsolute, bool lastRowAbsolute, bool firstColAbsolute, bool lastColAbsolute)
		{
			if (relativeReferences)
			{
				AddToken(new FixedOffsetAreaReference(AdjustTokenClass(FontIndex.Area3d, TFmReturnType.Ref), workbook.GetAndCreateLocalSheet(name, allowUnknownNames), firstRow - GetRowBase(firstRowAbsolute), firstCol - GetColumnBase(firstColAbsolute), firstRowAbsolute, firstColAbsolute, lastRow - GetRowBase(lastRowAbsolute), lastCol - GetColumnBase(lastColAbsolute), lastRowAbsolute, lastColAbsolute, ProtectionKind.Cell));
				return;
			}
			AddToken(new OffsetAreaReference(AdjustTokenClass(FontIndex.Area3d, TFmReturnType.Ref), workbook.GetAndCreateLocalSheet(name, allowUnknownNames), firstRow, firstCol, firstRowAbsolute, firstColAbsolute, lastRow, lastCol, lastRowAbsolute, lastColAbsolute));
		}

		protected override void PushWhitespace(byte data, CellAlignmentKind kind)
		{
			// Goes straight to AppendToken and skips the EmitPendingSpaces step that AddToken runs
			// before every other token.
			AppendToken(context.CreateWhitespaceToken(kind, data, false));
		}

		protected override void PushParentheses()
		{
			AddToken(MissingArgumentToken.Instance);
		}

		protected override void PushBinaryOperatorCode(byte specialChar)
		{
			switch ((FontIndex)specialChar)
			{
				case FontIndex.Isect:
					AddToken(RangeIntersection.Instance);
					break;
				case FontIndex.Union:
					AddToken(ReferenceListUnion.Instance);
					break;
				case FontIndex.Range:
					AddToken(RangeUnion.Instance);
					break;
				default:
					RaiseError(FlxErr.ErrFormulaInvalid, 2);
					break;
			}
		}
		protected override void PushOperator(TOperator op)
		{
			FormulaNode h = TokenList.OperatorToken(op);
			if (h is TooComplexFormula)
			{
				RaiseError(FlxErr.ErrFormulaInvalid, 2);
				return;
			}
			AddToken(h);
		}

		protected override void PushMissingArgument()
		{
			AddToken(EmptyArgumentNode.Instance);
		}

		protected override void PushArray(object[,] values)
		{
			AddToken(new ArrayNode(AdjustTokenClass(FontIndex.Array, TFmReturnType.Array), values));
		}

		protected override void PushFunctionCall(FunctionInfo functionData, byte externalFunction)
		{
			// A function with a fixed argument count and no xlfn prefix uses the Func code; all
			// others use FuncVar, which records the argument count.
			FontIndex ptg = functionData.MinArgCount == functionData.MaxArgCount && !functionData.needsXlfnPrefix ? AdjustTokenClass(FontIndex.Func, functionData.GetReturnType()) : AdjustTokenClass(FontIndex.FuncVar, functionData.GetReturnType());
			FormulaNode token = TokenList.CreateToken(ptg, functionData, externalFunction, context);

			AddToken(token);
		}

		/// <summary>
		/// Every token except whitespace comes through here, so EmitPendingSpaces always runs just
		/// before the token is added.
		/// </summary>
		protected void AddToken(FormulaNode pv)
		{
			EmitPendingSpaces();
			AppendToken(pv);
		}


		private void AppendToken(FormulaNode pv)
		{
			// Paren and Attr tokens do not move lastTokenIndex, so later class changes apply to
			// the operand inside the parentheses rather than to the parenthesis token.
			if (pv.GetTokenType() != FontIndex.Paren && pv.GetTokenType() != FontIndex.Attr) lastTokenIndex = Tokens.Count;
			Tokens.Add(pv);
		}

		protected override FunctionInfo FindFunction(string functionName)
		{
			return FunctionDataSource.GetData(functionName);
		}

		
		/// <summary>
		/// Adds a fixed offset to the base code: 0x40 for Array, none for Ref, and 0x20 for any
		/// other type.
		/// </summary>
		private static FontIndex AdjustTokenClass(FontIndex op, TFmReturnType type)
		{
			switch (type)
			{
				case TFmReturnType.Array:
					return (FontIndex)((int)op + 0x40);
				case TFmReturnType.Ref:
					return op;
				default:
					return (FontIndex)((int)op + 0x20);
			}
		}




		/// <summary>
		/// Parses the formula text and stores the resulting tokens.
		/// </summary>
		public virtual void Parse()
		{
			// State is reset on every call, so one parser instance can run Parse again after
			// ResetState or SetOffsets.
			lastTokenIndex = -1;
			hasError = false;
			Tokens = new TokenList();
			try
			{
				ParseFormula();
				Result = Tokens.ToTokenStream();
				// offset records that the whole formula text was consumed.
				Result.offset = formulaText.Length;
			}
			finally
			{
				// The token list is dropped even when parsing throws; in that case Result is not
				// updated.
				Tokens = null;
			}
		}

		public ParsedTokens GetResult()
		{
			return Result;
		}


		public bool HasErrorOccurred()
		{
			return hasError;
		}
	}
}
