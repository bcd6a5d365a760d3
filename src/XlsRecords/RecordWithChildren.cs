/*
 * Defines chart records that can own child records, plus the formula record that links chart text
 * and values to cells. RecordWithChildren writes, sizes, clones and searches its ChildRecordList.
 * That list registers every FormulaRecord2 and ChartSeriesRecord it receives in a shared
 * RecordContext. Through that context, row and column shifts, range recalculation, and sheet and
 * name updates reach each formula without walking the record tree. FormulaRecord2 holds either
 * plain text, kept as a ChartStringRecord child, or parsed formula tokens, and evaluates them into
 * series values with optional number-format strings. EncodedRecord and its subclasses read typed
 * fields from raw record bytes.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using System.Drawing;

namespace XlsRecords
{
	internal abstract class RecordWithChildren : BiffRecord2
	{

		#region Public Methods and Properties

		protected ChildRecordList childRecords;

		internal RecordWithChildren(int id)
			: base(id, null)
		{
		}

		/// <summary>
		/// Stays null until CreateChildRecords or CopyTo builds a list. Every member below treats
		/// null as having no children.
		/// </summary>
		internal ChildRecordList ChildRecords
		{
			get
			{
				return childRecords;
			}
		}

		/// <summary>
		/// Replaces any existing list. New children are registered in the given context rather than
		/// a fresh one.
		/// </summary>
		internal void CreateChildRecords(RecordContext shapeFile)
		{
			childRecords = new ChildRecordList(shapeFile);
		}

		/// <summary>
		/// Writes this record first, then each child directly after it in list order. The size
		/// methods below count the same bytes.
		/// </summary>
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int top)
		{
			base.WriteTo(writer, context, top);
			if (childRecords != null)
			{
				int count = childRecords.Count;
				for (int i = 0; i < count; i++)
				{
					childRecords[i].WriteTo(writer, context, top);
				}
			}
		}

		/// <summary>
		/// Plain cloning is only allowed without children. A record with children must go through
		/// CopyTo, so its copied children are registered in the destination context.
		/// </summary>
		protected override BiffRecord Clone(ObjectLinkInfo cloneOptions)
		{
			if (childRecords != null) ErrorHandler.ThrowException(XlsErr.ErrInternal);
			return base.Clone(cloneOptions);
		}

		/// <summary>
		/// Copies the record's own fields through the base clone. Children are deep-copied into a
		/// new list bound to context; CloneItem routes nested RecordWithChildren back through this
		/// method.
		/// </summary>
		internal virtual BiffRecord CopyTo(RecordContext context, ObjectLinkInfo cloneOptions)
		{
			RecordWithChildren ret = (RecordWithChildren)base.Clone(cloneOptions);
			if (childRecords != null)
			{
				ret.childRecords = new ChildRecordList(context);
				ret.childRecords.CopyFrom(childRecords, cloneOptions);
			}
			return ret;
		}

		/// <summary>
		/// Own size plus the size of every child, matching what WriteTo emits.
		/// </summary>
		internal override int GetRecordSize()
		{
			if (childRecords == null) return base.GetRecordSize();
			return base.GetRecordSize() + (int)childRecords.TotalRecordSize();
		}

		internal override int GetDataSize()
		{
			if (childRecords == null) return base.GetDataSize();
			return base.GetDataSize() + (int)childRecords.TotalDataSize();
		}

		/// <summary>
		/// Returns the last matching child, or null when there is no list or no match.
		/// </summary>
		internal T FindChild<T>() where T : RecordWithChildren
		{
			if (childRecords == null) return null;
			T shapeTO;
			if (childRecords.TryFindLast<T>(out shapeTO)) return shapeTO;
			return null;
		}

		/// <summary>
		/// Returns -1 when there is no list or no match.
		/// </summary>
		internal int IndexOfChild<T>() where T : RecordWithChildren
		{
			if (childRecords == null) return -1;
			return childRecords.FindLastIndex<T>();
		}

		/// <summary>
		/// Returns an empty list rather than null when there are no children.
		/// </summary>
		internal List<T> GetChildren<T>() where T : RecordWithChildren
		{
			if (childRecords == null) return new List<T>();
			return childRecords.FindAll<T>();
		}
		#endregion

		#region Color

		/// <summary>
		/// Passes the low byte as the first component, bits 8–15 as the second and bits 16–23 as
		/// the third. Higher bits are dropped. Example: 0x00332211 passes 0x11, 0x22, 0x33.
		/// </summary>
		internal static Color FromBgr(int value)
		{
			return ColorFactory.FromArgb(value & 0xff, (value >> 8) & 0xff, (value >> 16) & 0xff);
		}


		#endregion

		/// <summary>
		/// Calls AdjustRange at offsets start+2, start+2+step and so on while the offset is inside
		/// buff. Example: start 0, step 6 and a 14-byte buff give offsets 2 and 8. Nothing happens
		/// when fa is null.
		/// </summary>
		internal static void AdjustRecordRanges(int start, int step, WorkbookModel fa, WorkbookModel fb, byte[] buff, ref byte[] b)
		{
			if (fa == null) return;
			for (int i = start + 2; i < buff.Length; i += step)
			{
				ChartFormatting.AdjustRange(i, fa, fb, buff, b);
			}
		}
	}

	/// <summary>
	/// Keeps the record's raw bytes in fData and reads typed fields from them at byte offsets.
	/// </summary>
	internal class EncodedRecord : RecordWithChildren
	{
		internal EncodedRecord(int id, byte[] buff)
			: base(id)
		{
			this.fData = buff;
		}

		/// <summary>The data of the record, as the chart records read it, with its signed 32 and 16 bit values.</summary>
		internal byte[] mData { get { return fData; } }
		/// <summary>
		/// BitConverter reads in the machine's byte order, and the values come back signed.
		/// </summary>
		internal int GetLong(int pos) { return BitConverter.ToInt32(fData, pos); }
		internal short GetShort(int pos) { return BitConverter.ToInt16(fData, pos); }
		internal int GetUInt16(int pos) { return GetWord(pos); }
	}

	internal class SharedFormulaRecord2 : EncodedRecord
	{
		internal SharedFormulaRecord2(int id, byte[] buff)
			: base(id, buff)
		{
		}
	}

	internal class ArrayFormulaRecord2 : EncodedRecord
	{
		internal ArrayFormulaRecord2(int id, byte[] buff) 
			: base(id, buff)
		{
		}
	}

	internal class FormulaRecord2 : RecordWithChildren
	{
		/// <summary>
		/// Filled by the range-adjust calls below and used to skip unchanged work. CopyTo clears
		/// it, so a copy rebuilds its own cache.
		/// </summary>
		TokenCache preCalcDependentCells;
		private Support.ParsedTokens fmla;
		/// <summary>
		/// WriteTo packs options into the low byte and resultType into the high byte of the first
		/// data word.
		/// </summary>
		internal int options;
		internal int resultType;
		internal int formatIndex;
		internal int xfIndex;

		private FormulaRecord2(int id) : base(id)
		{

		}

		/// <summary>
		/// Data layout: byte 0 options, byte 1 result type, bytes 2–3 xf index, bytes 4–5 format
		/// index, bytes 6–7 token length, tokens from byte 8 on. sh is passed on as the record id.
		/// </summary>
		private FormulaRecord2(NamedRangeList eventData, int sh, byte[] buff, Support.FormulaOptions sheetID)
			: this(sh)
		{
			options = buff[0];

			resultType = buff[1];
			xfIndex = ByteBufferHelper.ReadUInt16(buff, 2);
			formatIndex = ByteBufferHelper.ReadUInt16(buff, 4);
			bool isShared, valueIsError;

			fmla = FormulaTools.TokenizeFormula(eventData, -1, -1, buff, 8, ByteBufferHelper.ReadUInt16(buff, 6), false, sheetID, out isShared, out valueIsError);
		}

		internal static FormulaRecord2 FromRecord(NamedRangeList eventData, int sh, byte[] buff, Support.FormulaOptions sheetID)
		{
			return new FormulaRecord2(eventData, sh, buff, sheetID);
		}

		internal static FormulaRecord2 Create(FlexCel.Core.ExcelFile xls, byte options, string textValue, RecordContext shapeFile)
		{
			// The token list starts empty, so fmla is not null even when SetFormula stores text or
			// nothing.
			FormulaRecord2 ret = new FormulaRecord2(4177);
			ret.fmla = new Support.ParsedTokens(new Support.FormulaNode[0]);
			ret.options = options;
			ret.SetFormula(xls, textValue, shapeFile);
			return ret;
		}


		internal void SetFormula(FlexCel.Core.ExcelFile xls, string textValue, RecordContext shapeFile)
		{
			// Old text children are removed first, walking backwards so RemoveAt does not shift
			// indexes still to be visited. Switching between text and formula leaves only the new
			// content.
			if (childRecords != null)
				for (int i = childRecords.Count - 1; i >= 0; i--)
					if (childRecords[i] is ChartStringRecord) childRecords.RemoveAt(i);

			// A null value marks the record as empty with resultType 0; the current token list is
			// left as it was.
			if (textValue == null)
			{
				resultType = 0;
				return;

			}

			// Text that begins with the equals token is parsed as a formula. Anything else is
			// stored verbatim as a ChartStringRecord child.
			if (textValue.StartsWith(Support.FormulaParserBase.TokenString(TFormulaToken.fmEQ)))
			{
				resultType = 2;

				ParseFormula(xls, textValue);
				return;
			}
			resultType = 1; //User defined text.
			if (childRecords == null) CreateChildRecords(shapeFile);
			childRecords.Add(ChartStringRecord.CreateText(textValue));
		}

		/// <summary>
		/// After the base copy the tokens are cloned, so edits to the copy do not reach the source.
		/// </summary>
		internal override BiffRecord CopyTo(RecordContext context, ObjectLinkInfo cloneOptions)
		{
			FormulaRecord2 ret = (FormulaRecord2)base.CopyTo(context, cloneOptions);
			if (fmla != null)
			{
				ret.fmla = fmla.Clone();
				
			}
			
			WorkbookModel sourceModel = cloneOptions.SourceXtraInfo;
			WorkbookModel destinationModel = cloneOptions.DestinationXtraInfo;
			// When copying between different workbook models, the number format is looked up by
			// its string and re-added in the destination, so formatIndex points to the same format
			// there.
			if (!ReferenceEquals(sourceModel, destinationModel) && sourceModel != null && destinationModel != null)
			{
				string numFormat = sourceModel.GetFormats().Format(formatIndex);
				ret.formatIndex = destinationModel.GetFormats().AddFormat(numFormat);
			}
			ret.preCalcDependentCells = null;
			return ret;
		}




		/// <summary>
		/// The length word covers the 8 fixed bytes plus the token bytes; child records follow,
		/// each with its own header. Example: options 0 and resultType 2 pack the first word as
		/// 0x0200.
		/// </summary>
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int top)
		{
			int recordFmlaLength;
			byte[] rgce = FormulaSerializer.Serialize(context.Records.GetNames(), fmla, ChartKind.A, out recordFmlaLength);

			writer.WriteKeyedPair((ushort)Id, (ushort)(rgce.Length + 8));

			writer.WriteUInt16((ushort)(options + (resultType << 8)));
			writer.WriteUInt16((ushort)xfIndex);
			writer.WriteUInt16((ushort)formatIndex);
			writer.WriteUInt16((ushort)recordFmlaLength);

			writer.Write(rgce, rgce.Length);

			if (childRecords != null) childRecords.WriteRecords(writer, context, top);

		}

		/// <summary>
		/// 8 fixed bytes, plus token bytes, plus children's data.
		/// </summary>
		internal override int GetDataSize()
		{
			int size = childRecords == null? 0: (int)childRecords.TotalDataSize();
			return 8 + FormulaTools.GetFormulaSize(fmla, ChartKind.A) + size;
		}

		internal override int GetRecordSize()
		{
			int size = childRecords == null ? 0 : (int)childRecords.TotalRecordSize();
			// The extra 4 bytes are the id and length words that WriteTo emits through
			// WriteKeyedPair.
			return 8 + FormulaTools.GetFormulaSize(fmla, ChartKind.A) + size + 4;
		}

		private void ProcessFormulasDependentCellsInternal(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, int rowDiff, int colDiff, ObjectLinkInfo cloneOptions)
		{
			try
			{
				// Work is skipped only when nothing is being shifted and the cache reports the
				// affected cells unchanged. Otherwise the cache is rebuilt during the adjust.
				if (preCalcDependentCells != null && rowDiff == 0 && colDiff == 0 && preCalcDependentCells.IsUnchanged(affectedCells, cloneOptions, row, col))
					return; //was precalculated

				if (preCalcDependentCells == null) preCalcDependentCells = new TokenCache();
				else preCalcDependentCells.Clear();

				FormulaTools.AdjustRangeForInsert(fmla, affectedCells, -1, -1, row, col, rowDiff, colDiff, cloneOptions, false, preCalcDependentCells);
			}
			catch (ETokenException ex)
			{
				// Token errors are rethrown as invalid-formula errors carrying the offending
				// token.
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, ex.Token);
			}
		}

		/// <summary>
		/// Unlike the cached variant, this always clears and rebuilds the cache.
		/// </summary>
		private void ProcessDependentRowsInternal(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			try
			{
				if (preCalcDependentCells == null) preCalcDependentCells = new TokenCache();
				else preCalcDependentCells.Clear();

				FormulaTools.AdjustRangeForDelete(fmla, affectedCells, -1, -1, row, col, cloneOptions, preCalcDependentCells);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, ex.Token);
			}
		}

		
		internal void RecalculateRange(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			// Empty token lists (text or blank records) are skipped.
			if (fmla.Count > 0) ProcessFormulasDependentCellsInternal(affectedCells, row, col, 0, 0, cloneOptions);
		}

		internal void RecalculateRangeNoCache(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			if (fmla.Count > 0) ProcessDependentRowsInternal(affectedCells, row, col, cloneOptions);
		}

		internal void UpdateSheetReferences(ObjectLinkInfo cloneOptions)
		{
			if (fmla.Count == 0) return;
			try
			{
				FormulaTools.AdjustAllFormulasForSheet(fmla, cloneOptions);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, ex.Token);
			}

		}

		internal void ShiftTokens(int count, int firstInvalid, ObjectLinkInfo cloneOptions)
		{
			// Passes an empty range, with count and firstInvalid in the rowDiff and colDiff slots.
			// A nonzero value therefore always bypasses the cache check.
			if (fmla.Count > 0) ProcessFormulasDependentCellsInternal(new FlexCel.Core.TXlsCellRange(0, 0, -1, -1), 0, 0, count, firstInvalid, cloneOptions);
		}

		internal void UpdateNameReferences(ChangeNotice ab)
		{
			try
			{
				FormulaTools.ShiftFormulaRows(fmla, ab);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidFormula, ex.Token);
			}
		}

		/// <summary>
		/// Returns the visible number format of each cell the evaluated reference covers. A single
		/// cell gives one entry; a two-element array is expanded as a block. An area collection
		/// concatenates its areas from last to first. Anything else, or no formats at all, yields
		/// null.
		/// </summary>
		static string[] GetValuesFormat(FlexCel.Core.ExcelFile xls, object obj)
		{
			global::CellReference r = obj as global::CellReference;
			if (r != null)
			{
				return new string[] { xls.GetCellVisibleFormatDef(r.Sheet1, r.Row1, r.Col1).Format };
			}

			global::CellReference[] ra = obj as global::CellReference[];
			if (ra != null && ra.Length == 2)
			{
				return GetValuesFormat(xls, ra);
			}

			Support.AreaCollection rl = obj as Support.AreaCollection;
			if (rl != null)
			{
				List<string> ret = new List<string>();
				for (int i = rl.Count - 1; i >= 0; i--)
				{
					string[] currFormats = GetValuesFormat(xls, rl[i]);
					if (currFormats != null && currFormats.Length > 0)
					{
						for (int j = 0; j < currFormats.Length; j++)
						{
							ret.Add(currFormats[j]);
						}
					}
				}
				if (ret.Count == 0) return null;
				return ret.ToArray();
			}
			return null;

		}

		/// <summary>
		/// Normalizes the corners, then fills sheet by sheet, row by row, column by column.
		/// Example: corners (sheet 1, row 2, col 3) and (1, 4, 3) give three formats, for rows 2, 3
		/// and 4.
		/// </summary>
		private static string[] GetValuesFormat(FlexCel.Core.ExcelFile xls, global::CellReference[] ra)
		{
			int minR = Math.Min(ra[0].Row1, ra[1].Row1);
			int maxR = Math.Max(ra[0].Row1, ra[1].Row1);
			int minC = Math.Min(ra[0].Col1, ra[1].Col1);
			int maxC = Math.Max(ra[0].Col1, ra[1].Col1);
			int minS = Math.Min(ra[0].Sheet1, ra[1].Sheet1);
			int maxS = Math.Max(ra[0].Sheet1, ra[1].Sheet1);
			string[] formats = new string[(maxR - minR + 1) * (maxC - minC + 1) * (maxS - minS + 1)];

			int n = 0;
			for (int s = minS; s <= maxS; s++)
			{
				for (int i = minR; i <= maxR; i++)
				{
					for (int j = minC; j <= maxC; j++)
					{
						formats[n] = xls.GetCellVisibleFormatDef(s, i, j).Format;
						n++;
					}
				}
			}

			return formats;
		}

		/// <summary>
		/// True only when both dimensions are longer than one.
		/// </summary>
		private static bool IsMultidimensionalLink(object[,] ret)
		{
			if (ret == null) return false;
			bool multiDimCols = ret.GetLength(0) > 1;
			bool multiDimRows = ret.GetLength(1) > 1;
			return multiDimCols && multiDimRows;
		}

		/// <summary>
		/// Strings are returned as they are. Other values are formatted with the entry at index
		/// i*numItems+j, or with an empty format when formats is null or too short.
		/// </summary>
		private static string ToString(FlexCel.Core.ExcelFile xls, object value, string[] formats, int i, int j, int numItems, bool cols)
		{
			string s = value as string;
			if (s != null) return s;

			Color formatColor = ColorFactory.Empty; //ignored
			int nfValu = (i * numItems) + j;
			string format = formats != null && nfValu < formats.Length? formats[nfValu] : string.Empty;
			return Support.ValueConverter.ToString(TFlxNumberFormat.FormatValue(value, format, ref formatColor, xls));
        }

		internal object[] GetValues(int resultType, FlexCel.XlsAdapter.XlsFile xls, int sheetIndex, ChildRecordList shapeCollection, bool refIsText, out string[] formattedValues)
		{
			bool offsetIsA1 = true;
			return GetValues(resultType, xls, sheetIndex, shapeCollection, refIsText, out formattedValues, false, ref offsetIsA1);

		}

		/// <summary>
		/// For a two-dimensional result, outDim selects the dimension that becomes the output
		/// items, and the other dimension is folded into each item. A single row (GetLength(0) ≤ 1)
		/// always yields one item per column. With both dimensions above one, importColsOrRows
		/// false also selects columns, while true selects rows. Unless headerInRow is set,
		/// importColsOrRows is updated to report whether rows were used.
		/// </summary>
		internal object[] GetValues(int resultType, FlexCel.XlsAdapter.XlsFile xls, int sheetIndex, ChildRecordList shapeCollection, bool refIsText, out string[] formattedValues, bool headerInRow, ref bool importColsOrRows)
		{
			formattedValues = null;
			switch (resultType)
			{
				case 1: //Text
					ChartStringRecord txt;
					if (shapeCollection.TryFindLast<ChartStringRecord>(out txt)) return new object[] { txt.Text };
					return null;
				case 2:
					{
						if (fmla.Count == 0) return null;

						Support.EvalContext cpos = new Support.EvalContext(xls, sheetIndex, 0, 0, 0, 0, 0, 0, true);
						object ret = FormulaRecord.Evaluate(Support.ArgumentKinds.DefaultExpression, fmla, cpos, false);
						object[,] multiRet = ret as object[,];
						if (refIsText || IsMultidimensionalLink(multiRet))
						{
							// The second evaluation returns the reference structure itself, which
							// GetValuesFormat reads to find each cell's format.
							object arr = FormulaRecord.Evaluate(null, fmla, cpos, true);
							formattedValues = GetValuesFormat(xls, arr);
						}
						if (multiRet != null)
						{
							int outDim = 0;
							int ndDim = 1;

							if (multiRet.GetLength(0) <= 1)
							{
								outDim = 1;
								ndDim = 0;
							}
							else if (multiRet.GetLength(1) > 1 && !importColsOrRows)
							{
								outDim = 1;
								ndDim = 0;
							}

							if (!headerInRow) importColsOrRows = outDim == 0;
							int ndLen = multiRet.GetLength(ndDim);
							object[] ret2 = new object[multiRet.GetLength(outDim)];
							for (int i = 0; i < multiRet.GetLength(outDim); i++)
							{
								for (int j = 0; j < multiRet.GetLength(ndDim); j++)
								{
									object retVal = outDim == 0 ? multiRet[i, j] : multiRet[j, i];
									if (j == 0)
									{
										ret2[i] = retVal;
									}
									else
									{
										int row = outDim == 0 ? i : j;
										int col = outDim == 0 ? j : i;

										// Each further value is placed before the text built so
										// far, separated by two newlines. Example: values a, b, c
										// along the folded dimension give "c\n\nb\n\na".
										ret2[i] = ToString(xls, retVal, formattedValues, row, col, ndLen, outDim == 0) + '\n' + '\n' + ToString(xls, ret2[i], formattedValues, row, 0, ndLen, outDim == 0);
									}
								}
							}
							// The replacement array holds one null per item.
							if (refIsText && ndLen > 1) formattedValues = new string[ret2.Length]; //just send numbers to chart

							return ret2;
						}
						// A scalar result becomes a one-element array.
						return new object[] { ret };
					}
				default:
					return null;
			}
		}

		
		/// <summary>
		/// For text, returns the last string child. For a formula, returns it rendered with a
		/// leading "=". For any other resultType, returns null.
		/// </summary>
		internal string GetDisplayText(ChartFormatting eventData)
		{
			switch (resultType)
			{
				case 1:
					ChartStringRecord txt;
					if (childRecords != null && childRecords.TryFindLast<ChartStringRecord>(out txt)) return txt.Text;
					return null;
				case 2:
					return "=" + FormulaConverter.ToFormulaString(fmla, 0, 0, eventData, null, FlxConsts.Max_FormulaStringConstant, false);
				default:
					return null;
			}
		}

		internal void ParseFormula(FlexCel.Core.ExcelFile xls, string formulaText)
		{
			// The formula is parsed relative to the workbook's active sheet, and the result
			// replaces the current token list.
			Support.FormulaParser parser = new Support.FormulaParser(xls, xls.ActiveSheet, true, formulaText, true, false, true, xls.SheetName, FlexCel.Core.TFmReturnType.Ref, true);
			parser.Parse();
			fmla = parser.GetResult();
		}


	}

	/// <summary>
	/// Shared by a ChildRecordList and by every list copied into it. It tracks each formula and
	/// series record added through such lists, so updates reach them without walking the record
	/// tree.
	/// </summary>
	internal class RecordContext
	{
		internal FormulaList formulas;
		internal ConditionalRecordList conditionalRecords;
		
		internal RecordContext(FormulaList mainShape, ConditionalRecordList auxShape)
		{
			this.formulas = mainShape;
			this.conditionalRecords = auxShape;
		}

		internal void ShiftFormulas(int row, int col, ObjectLinkInfo cloneOptions)
		{
			formulas.ShiftFormulas(row, col, cloneOptions);
		}

		internal void RecalculateFormulaRanges(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			formulas.RecalculateFormulaRanges(affectedCells, row, col, cloneOptions);
		}

		internal void RecalculateFormulaRangesNoCache(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			formulas.RecalculateFormulaRangesNoCache(affectedCells, row, col, cloneOptions);
		}

		internal void UpdateSheetReferences(ObjectLinkInfo cloneOptions)
		{
			formulas.UpdateSheetReferences(cloneOptions);
		}
		
		internal void UpdateNameReferences(ChangeNotice ab)
		{
			formulas.UpdateNameReferences(ab);
		}
	}

	internal class FormulaList
	{
		protected List<FormulaRecord2> formulas;

		internal FormulaList()
		{
			formulas = new List<FormulaRecord2>();
		}
		
		internal void Add(FormulaRecord2 shape)
		{
			formulas.Add(shape);
		}

		internal void RemoveFormula(FormulaRecord2 shape)
		{
			formulas.Remove(shape);
		}

		protected void SetFormula(FormulaRecord2 value, int index)
		{
			formulas[index] = value;
		}

		internal FormulaRecord2 this[int index]
		{
			get { return formulas[index]; }
			set { SetFormula(value, index); }
		}

		internal int Count
		{
			get { return formulas.Count; }
		}
		
		/// <summary>
		/// Passes row and col on as ShiftTokens' count and firstInvalid.
		/// </summary>
		internal void ShiftFormulas(int row, int col, ObjectLinkInfo cloneOptions)
		{
			for (int i = 0; i < Count; i++)
				formulas[i].ShiftTokens(row, col, cloneOptions);
		}

		internal void RecalculateFormulaRanges(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			for (int i = 0; i < Count; i++)
				formulas[i].RecalculateRange(affectedCells, row, col, cloneOptions);
		}

		internal void RecalculateFormulaRangesNoCache(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			for (int i = 0; i < Count; i++)
				formulas[i].RecalculateRangeNoCache(affectedCells, row, col, cloneOptions);
		}

		internal void UpdateSheetReferences(ObjectLinkInfo cloneOptions)
		{
			for (int i = 0; i < Count; i++)
				formulas[i].UpdateSheetReferences(cloneOptions);
		}


		internal void UpdateNameReferences(ChangeNotice ab)
		{
			for (int i = 0; i < Count; i++)
				formulas[i].UpdateNameReferences(ab);
		}
	}

	/// <summary>
	/// Only tracks series records. No update operation runs over them here.
	/// </summary>
	internal class ConditionalRecordList
	{
		protected List<ChartSeriesRecord> records;

		internal ConditionalRecordList()
		{
			records = new List<ChartSeriesRecord>();
		}
		
		internal void Add(ChartSeriesRecord shape)
		{
			records.Add(shape);
		}

		internal void RemoveRecord(ChartSeriesRecord shape)
		{
			records.Remove(shape);
		}

		protected void SetRecord(ChartSeriesRecord value, int index)
		{
			records[index] = value;
		}

		internal ChartSeriesRecord this[int index]
		{
			get { return records[index]; }
			set { SetRecord(value, index); }
		}

		internal int Count
		{
			get { return records.Count; }
		}
	}


	internal class ChildRecordList : ItemList<BiffRecord>
	{
		RecordContext context;
		internal ChildRecordList()
		{
			// The parameterless constructor gives the list a context of its own instead of joining
			// a shared one.
			context = new RecordContext(new FormulaList(), new ConditionalRecordList());
		}

		internal ChildRecordList(RecordContext shapeCollection)
		{
			this.context = shapeCollection;
		}

		internal RecordContext GetContext()
		{
			return context;
		}

		/// <summary>
		/// Keeps the context in step with the list: formula records go to formulas and series
		/// records to conditionalRecords. Other records are stored only in the list.
		/// </summary>
		internal override void OnItemAdded(BiffRecord value, int index)
		{
			base.OnItemAdded(value, index);
			FormulaRecord2 myValue = value as FormulaRecord2;
			if (myValue != null)
			{
				context.formulas.Add(myValue);
				return;
			}
			ChartSeriesRecord myValueAux = value as ChartSeriesRecord;
			if (myValueAux != null)
			{
				context.conditionalRecords.Add(myValueAux);
			}
		}

		/// <summary>
		/// Mirrors OnItemAdded, so a removed formula no longer receives shift or update calls.
		/// </summary>
		internal override void OnItemRemoved(BiffRecord value, int index)
		{
			base.OnItemRemoved(value, index);
			FormulaRecord2 myValue = value as FormulaRecord2;
			if (myValue != null)
			{
				context.formulas.RemoveFormula(myValue);
				return;
			}
			ChartSeriesRecord myValueAux = value as ChartSeriesRecord;
			if (myValueAux != null)
			{
				context.conditionalRecords.RemoveRecord(myValueAux);
			}

		}

		internal void ShiftFormulas(int row, int col, ObjectLinkInfo cloneOptions)
		{
			context.ShiftFormulas(row, col, cloneOptions);
		}

		internal void RecalculateFormulaRanges(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			context.RecalculateFormulaRanges(affectedCells, row, col, cloneOptions);
		}

		internal void RecalculateFormulaRangesNoCache(FlexCel.Core.TXlsCellRange affectedCells, int row, int col, ObjectLinkInfo cloneOptions)
		{
			context.RecalculateFormulaRangesNoCache(affectedCells, row, col, cloneOptions);
		}

		internal void UpdateSheetReferences(ObjectLinkInfo cloneOptions)
		{
			context.UpdateSheetReferences(cloneOptions);
		}


		internal void UpdateNameReferences(ChangeNotice ab)
		{
			context.UpdateNameReferences(ab);
		}


		/// <summary>
		/// Records with children are copied into this list's context, so their formulas register
		/// here rather than in the source context.
		/// </summary>
		protected override BiffRecord CloneItem(BiffRecord value, ObjectLinkInfo cloneOptions)
		{
			RecordWithChildren myValue = value as RecordWithChildren;
			if (myValue != null) return myValue.CopyTo(context, cloneOptions);
			return BiffRecord.Clone(value, cloneOptions);
		}


		/// <summary>
		/// Searches from the end, so the match nearest the end of the list wins.
		/// </summary>
		internal bool TryFindLast<T>(out T ret) where T : RecordWithChildren
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				ret = items[i] as T;
				if (ret != null) return true;
			}
			ret = default(T);
			return false;
		}
		internal int FindLastIndex<T>() where T : RecordWithChildren
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				T ret = items[i] as T;
				if (ret != null) return i;
			}
			return -1;
		}

		/// <summary>
		/// Results keep list order.
		/// </summary>
		internal List<T> FindAll<T>() where T : RecordWithChildren
		{
			List<T> ret = new List<T>();
			for (int i = 0; i < Count; i++)
			{
				T x = items[i] as T;
				if (x != null) ret.Add(x);
			}
			return ret;
		}
	}

	internal class ChartPlotRecord : EncodedRecord
	{
		internal ChartPlotRecord(int id, byte[] buff)
			: base(id, buff)
		{

		}


		internal int PlotEmptyCells
		{
			get
			{
				// Returns byte 2 of the data unchanged.
				return Data[2];
			}
		}

		internal bool AutoScalePlotArea
		{
			get
			{
				// True when bit 0x10 of byte 0 is clear. Example: 0x10 gives false, 0x00 gives
				// true.
				return (Data[0] & 0x10) == 0;
			}
		}
	}

	internal class ChartObjectRecord : EncodedRecord
	{
		internal ChartObjectRecord(int id, byte[] buff)
			: base(id, buff)
		{

		}
		/// <summary>
		/// Throws unless context is a ChartContextState. Otherwise it asks that state's Extension
		/// to fix shared references for this record.
		/// </summary>
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			ChartContextState r = context as ChartContextState;
			if (r == null) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);

			r.Extension.FixSharedReferences(reader, this);
		}
	}

	internal class SeriesLinkRecord : EncodedRecord
	{

		internal SeriesLinkRecord(int id, byte[] buff) : base(id, buff) { }

		internal int LinkType
		{
			// Unsigned word at offset 0. SeriesIndex reads offset 2 the same way.
			get { return GetUInt16(0); }
		}

		internal int SeriesIndex
		{
			get { return GetUInt16(2); }
		}

		internal int DataPointIndex
		{
			// The word at offset 4 is read as signed, so 0xFFFF becomes -1.
			get { return (short)GetUInt16(4); }
		}

	}

}
