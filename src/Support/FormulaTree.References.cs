/*
 * Holds what every cell and area reference shares. That includes the token kind, helpers that wrap
 * row and column numbers back into a file format's limits, and a validity check for evaluated
 * coordinates. It also includes the OffsetRow/OffsetColumn pair that subclasses call, and may
 * override, to turn stored values into positions. AdjustIndex applies a shift to one stored
 * coordinate and calls the subclass's MarkAsDeleted when the result falls out of range.
 * ShiftReference throws unless a subclass overrides it.
 */
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;

namespace Support
{
    /// <summary>
    /// Operand expressed as a cell address, for example "A3".
    /// </summary>
    internal abstract class ReferenceBase : FormulaNode
    {
        /// <summary>
        /// Changed in place by WithTokenType and MarkAsDeleted, and compared by IsEquivalentTo.
        /// </summary>
        protected FontIndex kind;

        internal abstract void MarkAsDeleted();
        internal ReferenceBase(int aAgrsCount, FontIndex aKind)
            : base(aAgrsCount)
        {
            kind = aKind;
        }

        internal static int GetMaxIndex(ProtectionKind aFileFormat)
        {
            switch (aFileFormat)
            {
                // Returns the largest 0-based row index for the format, and any other format uses
                // Max_Rows.
                case ProtectionKind.Biff7: return 16383;
                case ProtectionKind.Xls: return 65535;
                default: return FlxConsts.Max_Rows;
            }
        }

        internal static int WrapRow(int aRow, ProtectionKind aFileFormat)
        {
            // Adds or subtracts MaxRow + 1 until the row lies in [0, MaxRow]. With Xls (65535), -1
            // becomes 65535 and 65536 becomes 0.
            int MaxRow = GetMaxIndex(aFileFormat);
            while (aRow < 0) aRow += MaxRow + 1;
            while (aRow > MaxRow) aRow -= MaxRow + 1;

            return aRow;
        }

        internal static int WrapRelativeRow(int aRow, bool isAbsolute, ProtectionKind aFileFormat)
        {
            if (isAbsolute) return aRow;
            int MaxRow = GetMaxIndex(aFileFormat);
            // A row flagged absolute is returned unchanged. Other rows wrap into [-(MaxRow + 1) /
            // 2, (MaxRow + 1) / 2 - 1], which for Xls is [-32768, 32767], so 40000 becomes -25536.
            int MinRelRow = (MaxRow + 1) / 2;
            int MaxRelRow = MinRelRow - 1;
            while (aRow < -MinRelRow) aRow += MaxRow + 1;
            while (aRow > MaxRelRow) aRow -= MaxRow + 1;

            return aRow;
        }

        internal static int WrapColumn(int aCol, ProtectionKind aFileFormat)
        {
            // Only Xlsx uses Max_Columns, and every other format is limited to 255, so 256 wraps
            // to 0 and -1 wraps to 255.
            int MaxCol = aFileFormat == ProtectionKind.Xlsx ? FlxConsts.Max_Columns : 255;
            while (aCol < 0) aCol += MaxCol + 1;
            while (aCol > MaxCol) aCol -= MaxCol + 1;

            return aCol;
        }

        internal static int WrapRelativeColumn(int aCol, bool isAbsolute, ProtectionKind aFileFormat)
        {
            if (isAbsolute) return aCol;
            int MaxCol = aFileFormat == ProtectionKind.Xlsx ? FlxConsts.Max_Columns : 255;
            // For non-Xlsx formats the range is [-128, 127], so 200 becomes -56.
            int minRelCol = (MaxCol + 1) / 2;
            int maxRelCol = minRelCol - 1;
            while (aCol < -minRelCol) aCol += MaxCol + 1;
            while (aCol > maxRelCol) aCol -= MaxCol + 1;

            return aCol;
        }

        internal static int WrapOffset(int aValue, int aMax)
        {
            // Performs the same signed wrap with any limit: aMax 9 gives the range [-5, 4], so 7
            // becomes -3.
            int minRel = (aMax + 1) / 2;
            int maxRel = minRel - 1;
            while (aValue < -minRel) aValue += aMax + 1;
            while (aValue > maxRel) aValue -= aMax + 1;

            return aValue;
        }

        internal static bool IsValidReference(EvalContext context, int aSheet, int aRow, int aCol)
        {
            // Sheets are 1-based, while rows and columns are 0-based and may equal Max_Rows or
            // Max_Columns.
            if (aSheet < 1 || aSheet > context.ExcelFile.SheetCount) return false;
            if (aRow < 0 || aRow > FlxConsts.Max_Rows || aCol < 0 || aCol > FlxConsts.Max_Columns) return false;

            return true;
        }

        internal override FontIndex GetTokenType()
        {
            return kind;
        }

        internal override FormulaNode WithTokenType(FontIndex aKind, FormulaOptions options)
        {
            // Changes this node rather than a copy, and ignores options.
            kind = aKind;
            return this;
        }

        internal bool IsErrorReference()
        {
            // The test is made on the value class of kind, not on the raw kind.
            FontIndex baseKind = FormulaNode.ToValueClass(kind);
            return baseKind == FontIndex.RefErr || baseKind == FontIndex.AreaErr || baseKind == FontIndex.RefErr3d || baseKind == FontIndex.AreaErr3d;
        }

        internal TFlxFormulaErrorValue ResolveExternal(ExcelFile aXls, out string aSheetName, out int row, out int col)
        {
            aSheetName = null;
            bool isExternal;
            string ExternalFile;
            aXls.GetXlsTokenReferenceParts(GetIndex(), out row, out col, out isExternal, out ExternalFile);
            // Converts the row and column from GetXlsTokenReferenceParts to 1-based values.
            row += 1;
            col += 1;
            if (isExternal)
            {
                ExcelFile ExtXls = aXls.GetExternalWorkbook(ExternalFile);
                // A workbook that cannot be found is reported and gives ErrNA. Otherwise the file
                // name is returned as aSheetName, which stays null for internal references.
                if (ExtXls == null)
                {
                    aXls.ReportUnsupportedFormula(TUnsupportedFormulaErrorType.ExternalReference, ExternalFile);
                    return TFlxFormulaErrorValue.ErrNA;
                }
                aSheetName = ExternalFile;
            }
            // Every path except the one for a workbook that cannot be found ends here with the
            // same cast value.
            return (TFlxFormulaErrorValue)0xff;
        }

        internal override bool IsEquivalentTo(FormulaNode aOp)
        {
            if (!base.IsEquivalentTo(aOp)) return false;
            ReferenceBase NewOp = aOp as ReferenceBase;
            if (NewOp == null) return false;
            if (NewOp.kind != kind) return false;
            return true;
        }

        internal virtual int OffsetRow(int aRowCol, bool isAbsoluteRelativeColumn, bool absoluteRelativeColumn, int destinationRow, int deltaRows)
        {
            // The base version uses only the third argument and deltaRows: false adds deltaRows
            // and true keeps the value. destinationRow matters only in overrides.
            if (!absoluteRelativeColumn)
            {
                return aRowCol + deltaRows;
            }
            return aRowCol;
        }

        internal virtual int OffsetColumn(int aRowCol, bool isAbsoluteRelativeRow, bool absoluteRelativeRow, int destinationCol, int deltaCols)
        {
            if (!absoluteRelativeRow)
            {
                return aRowCol + deltaCols;
            }
            return aRowCol;
        }

        internal int OffsetRow(int aRowCol, bool isAbsoluteRelativeColumn, bool absoluteRelativeColumn, EvalContext context)
        {
            // Reads the destination and the delta from the context. Because this calls the virtual
            // overload, the relative subclasses' overrides also apply here.
            return OffsetRow(aRowCol, isAbsoluteRelativeColumn, absoluteRelativeColumn, context.DestinationRow, context.DeltaRows);
        }

        internal int OffsetColumn(int aRowCol, bool isAbsoluteRelativeRow, bool absoluteRelativeRow, EvalContext context)
        {
            return OffsetColumn(aRowCol, isAbsoluteRelativeRow, absoluteRelativeRow, context.DestinationCol, context.DeltaCols);
        }

        /// <summary>
        /// Only the relative subclasses return true, and AreaReference.AdjustForRowRange uses this
        /// to make their adjustment depend on both row flags.
        /// </summary>
        internal virtual bool IsRange()
        {
            return false;
        }

        internal virtual ReferenceBase ShiftReference(int rowDelta, int colDelta, ProtectionKind aFileFormat)
        {
            // Only the relative subclasses implement shifting, and for any other reference this
            // reports an internal error through FlxMessages.
            FlxMessages.ThrowException(FlxErr.ErrInternal);
            return null;
        }

        internal void AdjustIndex(ref int rowcol, int destinationRow, int deltaRows, int maxRow, bool isAbsoluteRelativeRow)
        {
            // Holding the sum in a long means adding deltaRows cannot overflow int before the
            // range test.
            long calcrow = rowcol;
            // When the flag is set and the delta is negative, a value in [destinationRow,
            // destinationRow - deltaRows) is deleted. For example, destinationRow 3 with delta -4
            // deletes the values 3 through 6.
            if (isAbsoluteRelativeRow && (deltaRows < 0) && destinationRow >= 0 && calcrow >= destinationRow && calcrow < destinationRow - deltaRows)
            {
                MarkAsDeleted();
                return;
            }
            calcrow += deltaRows;
            // Out-of-range results are deleted too. In both delete paths, rowcol keeps its old
            // value.
            if (calcrow < 0 || calcrow > maxRow)
            {
                MarkAsDeleted();
                return;
            }
            rowcol = (int)calcrow;
        }
    }
}
