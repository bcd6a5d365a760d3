/*
 * Holds an array formula that covers a rectangular block of cells. It is built either from raw
 * record bytes or from a cell range plus already parsed tokens; the raw bytes give the row and
 * column bounds, a flags word, four reserved bytes and a tokenized formula. Insert, move and
 * delete operations rewrite the formula's references through the shared formula tools. Token
 * errors raised there become workbook errors that carry the one-based cell position. On load the
 * record attaches itself to the sheet layout. It is written only through WriteArrayRecord, with
 * the anchor cell supplied by the caller. Evaluation results are cached behind a reentrancy flag,
 * and clones start with an empty cache.
 */
namespace XlsRecords
{
    internal class ArrayFormulaRecord : XlsRecords.BiffRecord
    {
        /// <summary>
        /// Tokenized formula that the adjust methods rewrite in place; Clone gives each copy its
        /// own token list so edits on one record do not reach another.
        /// </summary>
        internal Support.ParsedTokens Formula;
        internal ushort Index;
        /// <summary>
        /// Last evaluation result, always two-dimensional; a scalar or error result is stored as a
        /// 1x1 array.
        /// </summary>
        internal object[,] CachedValues;
        internal bool IsValueCached;
        /// <summary>
        /// Set while GetValues evaluates, so a formula that reaches itself again gets #REF! instead
        /// of recursing without end.
        /// </summary>
        internal bool IsCalculating;
        /// <summary>
        /// Block bounds as read or given; only their differences are used later, through
        /// get_RowCount and get_ColCount, because the written position comes from the caller.
        /// </summary>
        private int firstRow;
        private int lastRow;
        private int firstCol;
        private int lastCol;
        /// <summary>
        /// Bytes 8 to 11 of the loaded record, written back unchanged while no value is cached;
        /// null for records built from a range.
        /// </summary>
        private byte[] reserved;
        internal ushort Flags;

        private ArrayFormulaRecord(XlsRecords.NamedRangeList names, int recordId, byte[] data, Support.FormulaOptions options)
        {
            this.Index = (ushort)recordId;
            // Record layout: rows as 16-bit words at 0 and 2, columns as single bytes at 4 and 5,
            // flags at 6, four reserved bytes at 8, formula length at 12 and the tokens from 14.
            this.firstRow = ByteBufferHelper.ReadUInt16(data,0);
            this.lastRow = ByteBufferHelper.ReadUInt16(data,2);
            this.firstCol = data[4];
            this.lastCol = data[5];
            this.Flags = (ushort)ByteBufferHelper.ReadUInt16(data,6);
            this.reserved = new byte[4];
            System.Array.Copy(data, 8, this.reserved, 0, this.reserved.Length);
            bool firstFlag, secondFlag;
            // The -1, -1 arguments give the tokenizer no anchor cell; both out flags are
            // discarded.
            this.Formula = XlsRecords.FormulaTools.TokenizeFormula(names, -1, -1, data, 14, ByteBufferHelper.ReadUInt16(data,12), false, options, out firstFlag, out secondFlag);
        }

        internal static XlsRecords.ArrayFormulaRecord FromBytes(XlsRecords.NamedRangeList names, int recordId, byte[] data, Support.FormulaOptions options)
        {
            return new XlsRecords.ArrayFormulaRecord(names, recordId, data, options);
        }

        internal ArrayFormulaRecord(int recordId, FlexCel.Core.TXlsCellRange range, Support.ParsedTokens formula, int flags)
        {
            this.Formula = formula;
            this.Index = (ushort)recordId;
            this.firstRow = range.Top;
            this.lastRow = range.Bottom;
            this.firstCol = range.Left;
            this.lastCol = range.Right;
            this.Flags = (ushort)flags;
        }

        internal override int GetRecordId()
        {
            return this.Index;
        }

        internal void ApplyFormula(int row, int col, int rowOffset, int colOffset, XlsRecords.ObjectLinkInfo link)
        {
            // Reuses the insert adjustment with zero counts and a placeholder range (0, 0, -1,
            // -1), leaving the offsets as the only nonzero shift.
            this.AdjustFormula(row, col, new FlexCel.Core.TXlsCellRange(0, 0, -1, -1), 0, 0, rowOffset, colOffset, link);
        }

        internal void ApplyFormulaRange(int row, int col, FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, XlsRecords.ObjectLinkInfo link)
        {
            // Insert variant: the row and column counts drive the shift and the offsets stay zero.
            this.AdjustFormula(row, col, range, rowCount, colCount, 0, 0, link);
        }

        private void AdjustFormula(int row, int col, FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, int rowOffset, int colOffset, XlsRecords.ObjectLinkInfo link)
        {
            try
            {
                XlsRecords.FormulaTools.AdjustRangeForInsert(this.Formula, range, row, col, rowCount, colCount, rowOffset, colOffset, link, true, null);
            }
            catch (FlexCel.XlsAdapter.ETokenException exception)
            {
                // Rethrows with one-based coordinates plus the offending token, e.g. row 4 and col
                // 2 are reported as 5 and 3.
                XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)8, new object[] { row + 1, col + 1, exception.Token });
            }
        }

        internal void ApplyFormulaUnchecked(int row, int col, FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, XlsRecords.ObjectLinkInfo link)
        {
            this.AdjustFormulaForDelete(row, col, range, rowCount, colCount, link);
        }

        private void AdjustFormulaForDelete(int row, int col, FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, XlsRecords.ObjectLinkInfo link)
        {
            try
            {
                XlsRecords.FormulaTools.AdjustRangeForDelete(this.Formula, range, row, col, rowCount, colCount, link, null);
            }
            catch (FlexCel.XlsAdapter.ETokenException exception)
            {
                XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)8, new object[] { row + 1, col + 1, exception.Token });
            }
        }

        internal int get_RowCount()
        {
            // Bounds are inclusive: rows 3 to 7 give 5.
            return (this.lastRow - this.firstRow) + 1;
        }

        internal int get_ColCount()
        {
            return (this.lastCol - this.firstCol) + 1;
        }

        internal override void Accept(XlsRecords.ChartBuildContext context, int row, XlsRecords.XlsWriterBase writer, ref XlsRecords.SheetEntry sheet)
        {
            if (sheet.Layout == null)
            {
                // An array formula must attach to a sheet layout; without one the file is reported
                // as invalid.
                XlsRecords.ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid, new object[0]);
            }
            sheet.Layout.SetArrayFormula(this);
        }

        internal override void WriteTo(XlsRecords.IBinaryWriter writer, XlsRecords.RecordWriteContext context, int position)
        {
            // The generic write path is refused; callers must use WriteArrayRecord, which receives
            // the anchor cell.
            FlexCel.Core.FlxMessages.ThrowException(FlexCel.Core.FlxErr.ErrInternal, new object[0]);
        }

        internal void WriteArrayRecord(XlsRecords.IBinaryWriter writer, int row, int col, XlsRecords.RecordWriteContext context)
        {
            // Header with the id and data size, then the block rebased so it starts at (row, col)
            // and keeps its stored size.
            writer.WriteKeyedPair(this.Index, (ushort)this.GetDataSize());
            writer.WriteUInt16((ushort)row);
            writer.WriteUInt16((ushort)((row + this.get_RowCount()) - 1));
            // First column in the low byte and last column in the high byte: col 2 with 3 columns
            // gives 2 + (4 << 8) = 1026.
            writer.WriteUInt16((ushort)(col + (((col + this.get_ColCount()) - 1) << 8)));
            writer.WriteUInt16(this.Flags);
            // Once a value is cached, or when no reserved bytes were loaded, four zero bytes are
            // written instead of the stored ones.
            if (this.IsValueCached || (this.reserved == null))
            {
                writer.Write(new byte[4], 4);
            }
            else
            {
                writer.Write(this.reserved, this.reserved.Length);
            }

            XlsRecords.FormulaTools.WriteFormula(context.fWorkbook.GetDefinedNames(), writer, XlsRecords.ChartKind.Normal, this.Formula, true);
        }

        protected override XlsRecords.BiffRecord Clone(XlsRecords.ObjectLinkInfo link)
        {
            // MemberwiseClone shares reference fields, so the formula is cloned and the cache
            // cleared; the copy then evaluates on its own.
            XlsRecords.ArrayFormulaRecord copy = (XlsRecords.ArrayFormulaRecord)this.MemberwiseClone();
            copy.Formula = this.Formula.Clone();
            copy.IsValueCached = false;
            copy.IsCalculating = false;
            copy.CachedValues = null;
            return copy;
        }

        private void SetErrorValue(FlexCel.Core.TFlxFormulaErrorValue error)
        {
            this.CachedValues = new object[1,1];
            this.CachedValues[0,0] = error;
        }

        internal object[,] GetValues(Support.EvalContext context, Support.EvalOptions options, Support.CellInfo cell)
        {
            if (this.IsValueCached)
            {
                return this.CachedValues;
            }

            // Reentry means the evaluation reached this formula again; a 1x1 #REF! is returned
            // without marking it cached, and the outer call later overwrites it.
            if (this.IsCalculating)
            {
                this.SetErrorValue(FlexCel.Core.TFlxFormulaErrorValue.ErrRef);
                return this.CachedValues;
            }

            this.IsCalculating = true;
            try
            {
                object result = this.Formula.EvaluateFormula(context, options, cell);
                // A non-array result is wrapped in a 1x1 array so callers can always index it by
                // [row, col].
                this.CachedValues = result as object[,];
                if (this.CachedValues == null)
                {
                    this.CachedValues = new object[1,1];
                    this.CachedValues[0,0] = result;
                }
            }
            catch (FlexCel.Core.FlexCelException)
            {
                // Failures map to error values: library errors to #N/A, format and arithmetic
                // errors to #VALUE!, out-of-range arguments to #NUM!.
                this.SetErrorValue(FlexCel.Core.TFlxFormulaErrorValue.ErrNA);
            }
            catch (System.FormatException)
            {
                this.SetErrorValue(FlexCel.Core.TFlxFormulaErrorValue.ErrValue);
            }
            catch (System.ArithmeticException)
            {
                this.SetErrorValue(FlexCel.Core.TFlxFormulaErrorValue.ErrValue);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                this.SetErrorValue(FlexCel.Core.TFlxFormulaErrorValue.ErrNum);
            }

            // Caught failures are cached too, so a later call returns the error value without
            // evaluating again.
            this.IsCalculating = false;
            this.IsValueCached = true;
            return this.CachedValues;
        }

        internal override int GetDataSize()
        {
            // 14 fixed bytes (bounds, flags, reserved bytes, formula length) plus the serialized
            // formula.
            int size = 14 + XlsRecords.FormulaTools.GetFormulaSize(this.Formula, XlsRecords.ChartKind.Normal);
            return size;
        }

        internal override int GetRecordSize()
        {
            // Adds the 4-byte record header.
            int size = (this.GetDataSize() + 4);
            return size;
        }
    }

}
