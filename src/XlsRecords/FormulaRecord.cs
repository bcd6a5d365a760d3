/*
 * Holds one formula cell as it is read from or written to a BIFF stream: its row, column and
 * format, its tokens, its last value, and an optional array-formula record and data-table record.
 * Reading fills the fields from the raw record. The text result arrives later through
 * SetStringValue, and shared tokens through Accept or SetSharedFormula. Insert and move calls
 * rewrite the tokens in place. Recalc evaluates once per round, guarded by the calculated and
 * calculating flags, and ResetValue or ClearDirty open the next round. WriteTo and GetRecordSize
 * test the same optional trailing records, so the computed size matches the bytes written.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// A cell with a formula: its tokens, its last value, the array formula or what-if table it heads, and its
	/// place in the sheet's chain of formulas to recalculate.
	/// </summary>
	internal class FormulaRecord : CellRecord
	{
		private const int StringRecordId = 519;

		/// <summary>
		/// Set by the constructors and by Accept; Recalc and OnRangeMoved use it as this cell's
		/// row.
		/// </summary>
		internal int Row;
		internal ParsedTokens Formula;
		internal object Value;
		internal int Flags;
		internal bool ShouldAssign;
		/// <summary>
		/// Next and Prev link this formula into a chain kept elsewhere; Clone clears both, so a
		/// copy starts outside any chain.
		/// </summary>
		internal FormulaRecord Next;
		internal FormulaRecord Prev;

		private ArrayFormulaRecord arrayRecord;
		private RangeShiftRecord tableRecord;
		/// <summary>
		/// calculated marks Value as current for this round; calculating is true only while Recalc
		/// runs on this cell, which is how a cycle is detected.
		/// </summary>
		private bool calculated;
		private bool calculating;

		internal FormulaRecord(int id, int row, int col, TXlsCellRange arrayRange, int xf, ParsedTokens formula, ParsedTokens arrayFormula,
			object value, int flags, bool calculated, int arrayFlags, bool shouldAssign)
			: base(id, col, xf)
		{
			Row = row;
			Formula = formula;
			// The array record is built only when both the array tokens and the range are given;
			// if either is null the cell stays a plain formula.
			if (arrayFormula != null && arrayRange != null) arrayRecord = new ArrayFormulaRecord(545, arrayRange, arrayFormula, arrayFlags);
			Value = value;
			Flags = flags;
			this.calculated = calculated;
			ShouldAssign = shouldAssign;
		}

		private FormulaRecord(int id, byte[] data, SharedStringTable2 xfTable)
			: base(id, data, xfTable)
		{
		}

		#region Reading
		/// <summary>Reads a FORMULA record: row, column, format, last value, options and tokens.</summary>
		internal static FormulaRecord Read(NamedRangeList names, int id, byte[] data, SharedStringTable2 xfTable, FormulaOptions options)
		{
			FormulaRecord result = new FormulaRecord(id, data, xfTable);
			result.Row = ByteBufferHelper.ReadUInt16(data, 0);
			// The value takes bytes 6 to 13, flags are at 14, and the token length word is at 20
			// with tokens from 22; the stored value is taken as current, so calculated is set.
			result.Value = ReadValue(data, 6);
			result.Flags = ByteBufferHelper.ReadUInt16(data, 14);
			result.calculated = true;
			bool hasShared, hasTable;
			result.Formula = FormulaTools.TokenizeFormula(names, -1, -1, data, 22, ByteBufferHelper.ReadUInt16(data, 20), false, options, out hasShared, out hasTable);
			return result;
		}

		/// <summary>The FORMULA record of older files (0x406) has the layout of the BIFF8 one.</summary>
		internal static FormulaRecord ReadFormula(NamedRangeList names, byte[] data, SharedStringTable2 xfTable, FormulaOptions options)
		{
			return Read(names, 6, data, xfTable, options);
		}

		/// <summary>A number, or (0xFFFF in the last word) a string that comes in the next STRING record, a boolean, an error or an empty string.</summary>
		private static object ReadValue(byte[] data, int pos)
		{
			// When the last two of the eight value bytes are both 0xFF, the top 16 bits of the
			// double are all ones, a NaN pattern, so they mark a non-number and the first byte
			// gives its kind. Example: bytes 01 00 01 00 00 00 FF FF read as true.
			if (data[pos + 6] != 0xFF || data[pos + 7] != 0xFF) return BitConverter.ToDouble(data, pos);
			switch (data[pos])
			{
				// Kind 0 is a text result whose characters come in the next STRING record; Value
				// stays null until SetStringValue sets it.
				case 0: return null;
				case 1: return data[pos + 2] != 0;
				case 2: return (TFlxFormulaErrorValue)data[pos + 2];
				default: return string.Empty;
			}
		}

		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			Row = row;
			ulong key;
			FormulaCacheEntry shared;
			// The tokens are replaced only when the formula is a lone reference token and the
			// sheet settings hold a cached entry under its key; they are then copied and made
			// relative to this row and column.
			if (TryGetSharedFormulaKey(out key) && entry.GetSettings().TryGetEntry(key, out shared)) SetFormula(shared.Formula, row, Column, reader.RecordFormat);
			entry.Layout = this;
			context.Cells.SetCell(this, row, reader.virtualReader);
		}

		/// <summary>The key of the shared formula or array formula a formula that is only a reference to its first cell (tExp) points at.</summary>
		internal bool TryGetSharedFormulaKey(out ulong key)
		{
			key = 0;
			// Exactly one token is required; a longer formula is an ordinary formula with no key.
			if (Formula == null || Formula.Count != 1) return false;
			Formula.RewindToEnd();
			IntegerPairOperand exp = Formula.MovePrevious() as IntegerPairOperand;
			if (exp == null) return false;
			// Example: FirstIndex 5 and SecondIndex 2 give (5 << 32) | 2 = 21474836482; casting
			// through uint keeps a negative index from sign-extending into the high half.
			key = ((ulong)(uint)exp.FirstIndex << 32) | (uint)exp.SecondIndex;
			return true;
		}

		/// <summary>Takes the tokens of the shared formula (SHRFMLA) the formula points at.</summary>
		internal void SetSharedFormula(ParsedTokens shared, int row, ProtectionKind kind)
		{
			SetFormula(shared, row, Column, kind);
		}

		internal void SetArrayFormula(ArrayFormulaRecord array)
		{
			ArrayFormula(array);
		}

		/// <summary>The STRING record after a formula holds the formula's text value.</summary>
		internal void SetStringValue(StringRecord record)
		{
			Value = record.GetText();
		}
		#endregion

		#region Formula
		internal int Id
		{
			get { return FormatIndex; }
		}

		internal ParsedTokens GetTokensCopy()
		{
			return Formula == null ? null : Formula.Clone();
		}

		/// <summary>Takes a copy of the tokens, relative references resolved for the cell at row, col.</summary>
		internal void SetFormula(ParsedTokens tokens, int row, int col, ProtectionKind kind)
		{
			// Cloning leaves the shared token list untouched when RewriteSheetRefs changes
			// references for this cell; clearing calculated makes the next Recalc evaluate the new
			// tokens.
			Formula = tokens.Clone();
			FormulaTools.RewriteSheetRefs(Formula, row, col, kind);
			calculated = false;
		}

		internal ArrayFormulaRecord ArrayFormula()
		{
			return arrayRecord;
		}

		internal void ArrayFormula(ArrayFormulaRecord value)
		{
			arrayRecord = value;
		}

		internal RangeShiftRecord DataTable()
		{
			return tableRecord;
		}

		internal void DataTable(RangeShiftRecord value)
		{
			tableRecord = value;
		}

		internal override bool IsFormula()
		{
			return true;
		}

		internal override object GetValue(ISheetAccess sheet)
		{
			return Value;
		}
		#endregion

		#region Inserting and moving
		internal void OnRowsInserted(int row, TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo link, bool copyOnly)
		{
			try
			{
				// A failure while adjusting tokens is rethrown as an invalid-formula error with a
				// 1-based row and column.
				FormulaTools.AdjustRangeForInsert(Formula, range, row, Column, rowCount, colCount, 0, 0, link, true, null);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, row + 1, Column + 1, ex.Token);
			}
			// After an insert, the array range and the data table follow the same shift; a move
			// adjusts only the data table.
			if (arrayRecord != null) arrayRecord.ApplyFormulaRange(row, Column, range, rowCount, colCount, link);
			if (tableRecord != null) tableRecord.ApplyInsert(range, rowCount, colCount);
		}

		internal void OnRangeMoved(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo link)
		{
			try
			{
				// The shift is the distance from the range's corner to the destination. Example:
				// range.Top 3 and destRow 10 move references 7 rows. The insert counts are zero,
				// so only the offsets apply.
				FormulaTools.AdjustRangeForInsert(Formula, range, Row, Column, 0, 0, destRow - range.Top, destCol - range.Left, link, false, null);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, Row + 1, Column + 1, ex.Token);
			}
			if (tableRecord != null) tableRecord.ApplyMove(range, destRow, destCol);
		}

		internal void ResolveTokens(ObjectLinkInfo link)
		{
			FormulaTools.AdjustAllFormulasForSheet(Formula, link);
		}

		internal void UpdateTokenRefs(ChangeNotice notice)
		{
			FormulaTools.ShiftFormulaRows(Formula, notice);
		}
		#endregion

		#region Calculation
		internal static object Evaluate(ParsedTokens formula, EvalContext context)
		{
			return formula.EvaluateFormula(context, new EvalOptions(), new CellInfo());
		}

		internal static object Evaluate(EvalStack stack, ParsedTokens formula, EvalContext context, bool asArray)
		{
			if (asArray)
			{
				// The context is cloned before the array flag is set, so the caller's context
				// keeps its own setting.
				context = context.Clone();
				context.IsArrayFormula = true;
			}
			return formula.EvaluateFormula(context, stack, new EvalOptions(), new CellInfo());
		}

		/// <summary>Calculates the value once a round; a formula met again while it calculates is circular.</summary>
		internal void Recalc(ChartFormatting cells, ExcelFile xls, int sheet, EvalOptions options, CellInfo cellInfo)
		{
			if (calculated) return;
			// Reaching this cell again while it calculates means the formula depends on itself;
			// this is reported in options, and the current Value is kept.
			if (calculating)
			{
				options.HasCircularReference = true;
				return;
			}

			calculating = true;
			try
			{
				EvalContext context = new EvalContext(xls, sheet, Row, Column);
				// For an array formula, only the top-left element of the result is this cell's
				// value.
				if (arrayRecord != null) Value = arrayRecord.GetValues(context, options, cellInfo)[0, 0];
				else Value = Formula.EvaluateFormula(context, options, cellInfo);
			}
			finally
			{
				// calculating is cleared even when evaluation throws, but calculated is set only
				// after success, so a failed cell is evaluated again.
				calculating = false;
			}
			calculated = true;
		}

		internal void ResetValue()
		{
			Value = null;
			calculated = false;
		}

		/// <summary>Excel calculates the formula again when it opens the file.</summary>
		internal void SetAlwaysCalc()
		{
			Flags |= 1;
		}

		internal void ClearCalcFlag()
		{
			calculating = false;
		}

		internal void ClearDirty()
		{
			calculated = false;
		}
		#endregion

		#region Writing
		protected override BiffRecord Clone(ObjectLinkInfo link)
		{
			// The tokens, array record and table record are copied through link, so edits to the
			// copy do not reach the original.
			FormulaRecord result = (FormulaRecord)base.Clone(link);
			result.Formula = GetTokensCopy();
			result.arrayRecord = (ArrayFormulaRecord)BiffRecord.Clone(arrayRecord, link);
			result.tableRecord = (RangeShiftRecord)BiffRecord.Clone(tableRecord, link);
			result.Next = null;
			result.Prev = null;
			return result;
		}

		internal override int GetDataLength()
		{
			return base.GetDataLength() + 16 + FormulaTools.GetFormulaSize(Formula, ChartKind.Normal);
		}

		/// <summary>The FORMULA record and the ARRAY, TABLE and STRING records that go after it.</summary>
		internal override int GetRecordSize()
		{
			// Uses the same conditions as WriteTo: the array record, the table record, and a
			// STRING record only for a non-empty string value.
			int result = base.GetRecordSize();
			if (arrayRecord != null) result += arrayRecord.GetRecordSize();
			if (tableRecord != null) result += tableRecord.GetRecordSize();
			string s = Value as string;
			if (!string.IsNullOrEmpty(s)) result += StringRecord.GetSize(s);
			return result;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			base.WriteTo(writer, context, row);
			writer.Write(GetValueBytes(), 8);
			writer.WriteUInt16((ushort)Flags);
			writer.WriteUInt32(0);
			FormulaTools.WriteFormula(context.fWorkbook.GetDefinedNames(), writer, ChartKind.Normal, Formula, true);

			// The ARRAY, TABLE and STRING records follow the FORMULA record in this order.
			if (arrayRecord != null) arrayRecord.WriteArrayRecord(writer, row, Column, context);
			if (tableRecord != null) tableRecord.WriteTo(writer, context, row);
			string s = Value as string;
			if (!string.IsNullOrEmpty(s)) StringRecord.Write(writer, (TokenKind)StringRecordId, s);
		}

		private byte[] GetValueBytes()
		{
			// Non-doubles are encoded in the form ReadValue decodes: a kind byte at 0, a payload
			// at 2 and 0xFFFF at 6. A non-empty string writes kind 0 and leaves the text to the
			// STRING record. Null or empty writes kind 3, which ReadValue reads back as an empty
			// string.
			if (Value is double) return BitConverter.GetBytes((double)Value);

			byte[] result = new byte[8];
			result[6] = 0xFF;
			result[7] = 0xFF;
			if (Value is bool)
			{
				result[0] = 1;
				result[2] = (byte)((bool)Value ? 1 : 0);
			}
			else if (Value is TFlxFormulaErrorValue)
			{
				result[0] = 2;
				result[2] = (byte)(TFlxFormulaErrorValue)Value;
			}
			else if (!(Value is string) || ((string)Value).Length == 0) result[0] = 3;
			return result;
		}

		internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool onlyValues)
		{
			// The t attribute must come before child elements; a double gets no t, and a null
			// Value writes neither t nor v.
			if (Value is string) writer.WriteAttribute("t", "str");
			else if (Value is bool) writer.WriteAttribute("t", "b");
			else if (Value is TFlxFormulaErrorValue) writer.WriteAttribute("t", "e");

			if (!onlyValues)
			{
				// With onlyValues set, the f element is left out and only the cached value is
				// written.
				writer.WriteElement("f", FormulaConverter.ToFormulaString(Formula, row, Column, formatting, formatting.GetGlobals(), FlxConsts.Max_FormulaStringConstant, true));
			}

			if (Value is double) writer.WriteElement("v", (double)Value);
			else if (Value is bool) writer.WriteElement("v", (bool)Value);
			else if (Value is TFlxFormulaErrorValue) writer.WriteElement("v", TFormulaMessages.ErrString((TFlxFormulaErrorValue)Value));
			else if (Value is string) writer.WriteElement("v", (string)Value);
		}
		#endregion
	}
}
