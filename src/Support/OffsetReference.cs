/*
 * Provides cell and area reference nodes that carry an extra index and find their position at
 * evaluation time through OffsetRow and OffsetColumn. Evaluation first resolves any external book
 * and the sheet span, then computes row and column and switches to the external workbook when one
 * is named. It then checks that the position lies inside the sheet, and either dereferences it to
 * values or, in EvaluateErrorCheck, returns it as CellReference objects. The Fixed subclasses wrap
 * their stored coordinates on construction, wrap absolute parts when offsetting, and report
 * themselves as ranges.
 */
using FlexCel.Core;

namespace Support
{
    internal class OffsetReference : CellReference
    {
        internal OffsetReference(FontIndex fun, int rOffset, int rowRef, int colRef, bool rowRelative, bool colRelative): base(fun, rowRef, colRef, rowRelative, colRelative)
        {
            // The extra index is kept in ArgumentIndex, read and written through GetIndex and
            // SetIndex, and compared in IsEquivalentTo.
            ArgumentIndex = rOffset;
        }

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference()) return TFlxFormulaErrorValue.ErrRef;

            string sheetName;
            int sheet1, sheet2;
            var error = ResolveExternal(context.Xls, out sheetName, out sheet1, out sheet2);
            // ResolveExternal yields any external book name and the first and last sheet; a result
            // other than 255 is returned as the formula's error.
            if ((int)error != 255) return error;

            // The third argument is true when the row is relative, the evaluating sheet is not the
            // referenced one, the reference spans several sheets, or it points to another book. It
            // is false only for an absolute row on the current single sheet.
            int startRow = OffsetRow(row, rowRelative, rowRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int startCol = OffsetColumn(column, columnRelative, columnRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            // The context is cloned only for an external book, so replacing Xls below does not
            // alter the caller's context.
            EvalContext RPI = sheetName == null ? context : context.Clone();
            if (sheetName != null)
            {
                RPI.Xls = context.Xls.GetExternalFile(sheetName);
                if (RPI.Xls == null) return TFlxFormulaErrorValue.ErrRef;
            }

            //We need to reintroduce reference checking here, since the rOffset can take a relative cell out of bounds, and we need to know.
            if (!ReferenceBase.IsValidReference(RPI, sheet1, startRow, startCol)) return TFlxFormulaErrorValue.ErrRef;
            // Both sheets are checked because a reference spanning sheets must be valid on its
            // first and its last sheet.
            if (!ReferenceBase.IsValidReference(RPI, sheet2, startRow, startCol)) return TFlxFormulaErrorValue.ErrRef;
            
            // Row and column are passed plus one, so a computed row 0, column 0 goes in as row 1,
            // column 1. The same cell is both the start and the end of the range.
            return stack.DereferenceReference(RPI, sheet1, sheet2, startRow + 1, startCol + 1, startRow + 1, startCol + 1, options, cell);
        }

        /// <summary>
        /// Resolves the position in the same way as Evaluate but returns it instead of its values.
        /// The result is one CellReference when a single sheet is involved, or a two-element array
        /// holding the cell on the first and on the last sheet.
        /// </summary>
        internal override object EvaluateErrorCheck(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference()) return TFlxFormulaErrorValue.ErrRef;

            string sheetName;
            int sheet1, sheet2;
            var error = ResolveExternal(context.Xls, out sheetName, out sheet1, out sheet2);
            if ((int)error != 255) return error;

            int startRow = OffsetRow(row, rowRelative, rowRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int startCol = OffsetColumn(column, columnRelative, columnRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            EvalContext RPI = sheetName == null ? context : context.Clone();
            if (sheetName != null)
            {
                RPI.Xls = context.Xls.GetExternalFile(sheetName);
                if (RPI.Xls == null) return TFlxFormulaErrorValue.ErrRef;
            }

            //We need to reintroduce reference checking here, since the rOffset can take a relative cell out of bounds, and we need to know.
            if (!ReferenceBase.IsValidReference(RPI, sheet1, startRow, startCol)) return TFlxFormulaErrorValue.ErrRef;
            if (!ReferenceBase.IsValidReference(RPI, sheet2, startRow, startCol)) return TFlxFormulaErrorValue.ErrRef;
            
            if (sheet1 == sheet2) return new global::CellReference(RPI.Xls, sheetName, sheet1, startRow + 1, startCol + 1);

            var range = new global::CellReference[2];
            range[0] = new global::CellReference(RPI.Xls, sheetName, sheet1, startRow + 1, startCol + 1);
            range[1] = new global::CellReference(RPI.Xls, sheetName, sheet2, startRow + 1, startCol + 1);
            return range;
        }

        internal override bool IsEquivalentTo(FormulaNode other)
        {
            if (!base.IsEquivalentTo(other)) return false;
            var reference = other as OffsetReference;
            if (reference == null) return false;
            if (reference.ArgumentIndex != ArgumentIndex) return false;

            return true;
        }

        internal override int GetIndex()
        {
            return ArgumentIndex;
        }
        internal override void SetIndex(int value)
        {
            ArgumentIndex = value;
        }
        internal override void MarkAsDeleted()
        {
            // Only kind is changed here. An error reference is left as is, and row, column and
            // ArgumentIndex are kept.
            if (IsErrorReference())
            {
                return;
            }
            kind = (FontIndex)((int)kind + 2);
        }

        internal override FormulaNode Clone()
        {
            // Unlike DependentFunction, a fresh object is built, because SetIndex and
            // MarkAsDeleted can later change ArgumentIndex and kind.
            return new OffsetReference(kind, ArgumentIndex, row, column, rowRelative, columnRelative);
        }

        internal int ArgumentIndex;
    }

    internal sealed class FixedOffsetReference : OffsetReference
    {
        /// <summary>
        /// Row and column pass through WrapRelativeRow and WrapRelativeColumn with the given format
        /// before the base constructor stores them.
        /// </summary>
        internal FixedOffsetReference(FontIndex fun, int rOffset, int rowRef, int colRef, bool rowRelative, bool colRelative, ProtectionKind format)
            : base(fun, rOffset, ReferenceBase.WrapRelativeRow(rowRef, rowRelative, format), ReferenceBase.WrapRelativeColumn(colRef, colRelative, format),
            rowRelative, colRelative)
        {
        }

        /// <summary>
        /// A relative row uses the base offsetting. An absolute row becomes offset + index + shift
        /// passed through WrapRow, and OffsetColumn below does the same with WrapColumn.
        /// </summary>
        internal override int OffsetRow(int offset, bool relative, bool offsetVariable, int index, int shift)
        {
            if (relative)
            {
                return base.OffsetRow(offset, relative, offsetVariable, index, shift);
            }
            return ReferenceBase.WrapRow(offset + index + shift, ProtectionKind.Excel2007);
        }

        internal override int OffsetColumn(int offset, bool relative, bool offsetVariable, int index, int shift)
        {
            if (relative)
            {
                return base.OffsetColumn(offset, relative, offsetVariable, index, shift);
            }
            return ReferenceBase.WrapColumn(offset + index + shift, ProtectionKind.Xlsx);
        }

        /// <summary>
        /// Returns true here although the node names a single cell.
        /// </summary>
        internal override bool IsRange()
        {
            return true;
        }

        internal override FormulaNode Clone()
        {
            // Rebuilding through the constructor sends the stored row and column through
            // WrapRelativeRow and WrapRelativeColumn again, with ProtectionKind.Excel2007.
            return new FixedOffsetReference(kind, ArgumentIndex, row, column, rowRelative, columnRelative, ProtectionKind.Excel2007);
        }

    }

    #region Areas

    /// <summary>
    /// Area form of OffsetReference: the same resolution is done for both corners, and the index is
    /// kept in SecondArgumentIndex.
    /// </summary>
    internal class OffsetAreaReference : AreaReference
    {
        internal OffsetAreaReference(FontIndex fun, int rOffset, int fromrowRef, int fromColRef, bool fromrowRelative, bool fromColRelative, int torowRef, int toColRef, bool torowRelative, bool toColRelative): base(fun, fromrowRef, fromColRef, fromrowRelative, fromColRelative, torowRef, toColRef, torowRelative, toColRelative)
        {
            SecondArgumentIndex = rOffset;
        }

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference()) return TFlxFormulaErrorValue.ErrRef;

            string sheetName;
            int sheet1, sheet2;
            var error = ResolveExternal(context.Xls, out sheetName, out sheet1, out sheet2);
            if ((int)error != 255) return error;

            // Each of the four coordinates gets its own offset flag from its own relative bit; the
            // sheet and book conditions are the same as for a single cell.
            int startRow = OffsetRow(firstRow, firstRowRelative, firstRowRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int startCol = OffsetColumn(firstColumn, firstColumnRelative, firstColumnRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int endRow = OffsetRow(secondRow, secondRowRelative, secondRowRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int endCol = OffsetColumn(secondColumn, secondColumnRelative, secondColumnRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);

            EvalContext RPI = sheetName == null ? context : context.Clone();
            if (sheetName != null)
            {
                RPI.Xls = context.Xls.GetExternalFile(sheetName);
                if (RPI.Xls == null) return TFlxFormulaErrorValue.ErrRef;
            }

            //We need to reintroduce reference checking here, since the rOffset can take a relative cell out of bounds, and we need to know.
            if (!ReferenceBase.IsValidReference(RPI, sheet1, startRow, startCol)) return TFlxFormulaErrorValue.ErrRef;
            // The first corner is checked on the first sheet and the last corner on the last
            // sheet.
            if (!ReferenceBase.IsValidReference(RPI, sheet2, endRow, endCol)) return TFlxFormulaErrorValue.ErrRef;
            // Corners are passed plus one, as in OffsetReference. For example, a resolved area
            // from row 0, column 0 to row 4, column 2 goes in as rows 1 to 5, columns 1 to 3.
            return stack.DereferenceReference(RPI, sheet1, sheet2, startRow + 1, startCol + 1, endRow + 1, endCol + 1, options, cell);
        }

        internal override object EvaluateErrorCheck(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference()) return TFlxFormulaErrorValue.ErrRef;

            string sheetName;
            int sheet1, sheet2;
            var error = ResolveExternal(context.Xls, out sheetName, out sheet1, out sheet2);
            if ((int)error != 255) return error;

            int startRow = OffsetRow(firstRow, firstRowRelative, firstRowRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int startCol = OffsetColumn(firstColumn, firstColumnRelative, firstColumnRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int endRow = OffsetRow(secondRow, secondRowRelative, secondRowRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);
            int endCol = OffsetColumn(secondColumn, secondColumnRelative, secondColumnRelative || context.SheetIndex != sheet1 || sheet1 != sheet2 || sheetName != null, context);

            EvalContext RPI = sheetName == null ? context : context.Clone();
            if (sheetName != null)
            {
                RPI.Xls = context.Xls.GetExternalFile(sheetName);
                if (RPI.Xls == null) return TFlxFormulaErrorValue.ErrRef;
            }

            //We need to reintroduce reference checking here, since the rOffset can take a relative cell out of bounds, and we need to know.
            if (!ReferenceBase.IsValidReference(RPI, sheet1, startRow, startCol)) return TFlxFormulaErrorValue.ErrRef;
            if (!ReferenceBase.IsValidReference(RPI, sheet2, endRow, endCol)) return TFlxFormulaErrorValue.ErrRef;

            // Unlike OffsetReference, an area always returns the two-element array, with the first
            // corner on sheet1 and the second on sheet2, even when both sheets are the same.
            var range = new global::CellReference[2];
            range[0] = new global::CellReference(RPI.Xls, sheetName, sheet1, startRow + 1, startCol + 1);
            range[1] = new global::CellReference(RPI.Xls, sheetName, sheet2, endRow + 1, endCol + 1);
            return range;
        }

        internal override bool IsEquivalentTo(FormulaNode other)
        {
            if (!base.IsEquivalentTo(other)) return false;
            var reference = other as OffsetAreaReference;
            if (reference == null) return false;
            if (reference.SecondArgumentIndex != SecondArgumentIndex) return false;

            return true;
        }

        internal override int GetIndex()
        {
            return SecondArgumentIndex;
        }
        internal override void SetIndex(int value)
        {
            SecondArgumentIndex = value;
        }
        internal override void MarkAsDeleted()
        {
            if (IsErrorReference())
            {
                return;
            }
            kind = (FontIndex) ((int) kind + 2);
        }

        internal override FormulaNode Clone()
        {
            // GetIndex returns SecondArgumentIndex here.
            return new OffsetAreaReference(kind, GetIndex(), firstRow, firstColumn, firstRowRelative, firstColumnRelative, secondRow, secondColumn, secondRowRelative, secondColumnRelative);
        }

        internal int SecondArgumentIndex;
    }

    internal sealed class FixedOffsetAreaReference : OffsetAreaReference
    {
        /// <summary>
        /// All four coordinates are wrapped with the given format before the base constructor
        /// stores them.
        /// </summary>
        internal FixedOffsetAreaReference(FontIndex fun, int rOffset, int fromrowRef, int fromColRef, bool fromrowRelative, bool fromColRelative, int torowRef, int toColRef, bool torowRelative, bool toColRelative, ProtectionKind format)
            : base(fun, rOffset, ReferenceBase.WrapRelativeRow(fromrowRef, fromrowRelative, format), ReferenceBase.WrapRelativeColumn(fromColRef, fromColRelative, format),
            fromrowRelative, fromColRelative,
            ReferenceBase.WrapRelativeRow(torowRef, torowRelative, format), ReferenceBase.WrapRelativeColumn(toColRef, toColRelative, format),
            torowRelative, toColRelative)
        {
        }

        /// <summary>
        /// A relative row uses the base offsetting. An absolute row is offset + index + shift
        /// wrapped by WrapRow, and the column override below uses WrapColumn.
        /// </summary>
        internal override int OffsetRow(int offset, bool relative, bool offsetVariable, int index, int shift)
        {
            if (relative)
            {
                return base.OffsetRow(offset, relative, offsetVariable, index, shift);
            }
            return ReferenceBase.WrapRow(offset + index + shift, ProtectionKind.Excel2007);
        }

        internal override int OffsetColumn(int offset, bool relative, bool offsetVariable, int index, int shift)
        {
            if (relative)
            {
                return base.OffsetColumn(offset, relative, offsetVariable, index, shift);
            }
            return ReferenceBase.WrapColumn(offset + index + shift, ProtectionKind.Xlsx);
        }

        internal override bool IsRange()
        {
            return true;
        }

        internal override FormulaNode Clone()
        {
            // Rebuilding through the constructor wraps the stored corners again, with
            // ProtectionKind.Excel2007.
            return new FixedOffsetAreaReference(kind, GetIndex(), firstRow, firstColumn, firstRowRelative, firstColumnRelative, secondRow, secondColumn, secondRowRelative, secondColumnRelative, ProtectionKind.Excel2007);
        }

    }
    #endregion
}
