/*
 * Reads, inspects, rewrites and writes parsed formula token lists for an XLS workbook.
 * FormulaTools parses bytes into ParsedTokens, scans tokens from the end for 3D or external
 * references, renumbers or marks defined names, and serializes formulas after a length check.
 * RangeShiftVisitor walks the tokens forward and sends each reference token to an abstract hook
 * chosen by its token class. MoveRangeAdjuster (insert, move, copy) and DeleteRangeAdjuster
 * (relocation into a destination area) implement those hooks, sharing a dirty range, an
 * ObjectLinkInfo and an optional TokenCache that collects the rows, columns and sheets touched.
 * RangeBoundsUpdater grows or moves a TXlsCellRange in place with overflow checks, and IndexMap
 * maps old indices to new ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Support;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
    using CellReference = Support.CellReference;
    /// <summary>
    /// Entry points that hide the visitor classes. Every method that scans tokens moves the list's
    /// cursor, so callers should not rely on its position afterwards.
    /// </summary>
    internal static class FormulaTools
    {
        /// <summary>
        /// A new FormulaTokenParser is created on each call, so no parser state carries over
        /// between formulas. Passes false as the flag that follows the two out parameters and
        /// reports whether the expression uses a shared formula or a table.
        /// </summary>
        public static ParsedTokens TokenizeFormula(NamedRangeList workbook, int xti, int parsedExpressionIndex, byte[] buff, int offset, int length, bool compressContinue, FormulaOptions sourceFile, out bool hasSharedFormula, out bool hasTable)
        {
            return new FormulaTokenParser().Parse(workbook, xti, parsedExpressionIndex, buff, offset, length, compressContinue, out hasSharedFormula, out hasTable, false, sourceFile);
        }

        /// <summary>
        /// Same as TokenizeFormula but passes true for that flag and discards the shared-formula
        /// and table results.
        /// </summary>
        internal static ParsedTokens TokenizeFormulaStrict(NamedRangeList workbook, int xti, int parsedExpressionIndex, byte[] buff, int offset, int length, bool compressContinue, FormulaOptions sourceFile)
        {
            bool hasSharedFormula;
            bool hasTable;
            return new FormulaTokenParser().Parse(workbook, xti, parsedExpressionIndex, buff, offset, length, compressContinue, out hasSharedFormula, out hasTable, true, sourceFile);
        }

        /// <summary>
        /// Walks from the last token back to the first and returns at the first Area3D, Ref3D or
        /// NameX token. An empty list returns false.
        /// </summary>
        internal static bool ContainsExternalRefs(ParsedTokens tokens, bool unicode8)
        {
            tokens.RewindToEnd();
            while (!tokens.AtStart())
            {
                FormulaNode t = tokens.MovePrevious();
                switch (t.GetTokenClass())
                {
                    case FontIndex.Area3D:
                    case FontIndex.Ref3D:
                    case FontIndex.NameX:
                        return true;
                }
                // Plain Name tokens count as external only when unicode8 is set.
                if (unicode8 && t.GetTokenClass() == FontIndex.Name) return true;

            }
            return false;
        }

        /// <summary>
        /// Unlike ContainsExternalRefs, a 3D or NameX token counts only when externSheets reports
        /// its index as not internal. With a null externSheets no token qualifies, so the result is
        /// always false.
        /// </summary>
        internal static bool HasRefsToSheets(ParsedTokens tokens, ExternSheetTable externSheets)
        {
            tokens.RewindToEnd();
            while (!tokens.AtStart())
            {
                FormulaNode t = tokens.MovePrevious();
                switch (t.GetTokenClass())
                {
                    case FontIndex.Area3D:
                    case FontIndex.Ref3D:
                    case FontIndex.NameX:
                        if (externSheets != null)
                        {
                            int index = t.GetIndex();
                            if (!externSheets.IsInternalSheet(index)) return true;
                        }
                        break;
                }

            }
            return false;
        }

        internal static void AdjustRangeForInsert(ParsedTokens tokens, TXlsCellRange dirtyRange, int sourceTop, int sourceLeft, int rowShift, int colShift, int rowOffset, int colOffset, ObjectLinkInfo linkInfo, bool moveRel, TokenCache listener)
        {
            // Relative coordinates are shifted only when the formula lives on the sheet being
            // changed (FirstIndex equals ObjectId). insertingSheet is false here.
            new MoveRangeAdjuster(dirtyRange, rowShift, colShift, rowOffset, colOffset, linkInfo, false, moveRel, sourceTop, sourceLeft, listener).VisitTokens(tokens, linkInfo.FirstIndex == linkInfo.ObjectId);
        }

        internal static void AdjustRangeForDelete(ParsedTokens tokens, TXlsCellRange dirtyRange, int sourceTop, int sourceLeft, int destTop, int destLeft, ObjectLinkInfo linkInfo, TokenCache listener)
        {
            // Uses the same relative test as AdjustRangeForInsert.
            new DeleteRangeAdjuster(dirtyRange, sourceTop, sourceLeft, destTop, destLeft, linkInfo, listener).VisitTokens(tokens, linkInfo.FirstIndex == linkInfo.ObjectId);
        }

        internal static void AdjustAllFormulasForSheet(ParsedTokens tokens, ObjectLinkInfo linkInfo)
        {
            // The dirty range (0,0,-1,-1) together with zero shifts and zero offsets gives cell
            // coordinates no move. What remains is the sheet-index and name remapping done with
            // insertingSheet and moveRel set. No listener is used.
            new MoveRangeAdjuster(new TXlsCellRange(0, 0, -1, -1), 0, 0, 0, 0, linkInfo, true, true, 0, 0, null).VisitTokens(tokens, linkInfo.FirstIndex == linkInfo.ObjectId);
        }


        /// <summary>
        /// Walks tokens from the end. Functions that need the _xlfn prefix mark their
        /// workbook-level helper name as referenced. Name tokens are either renumbered (when
        /// notice.NamesDeleted) or marked and followed into their own formula.
        /// </summary>
        internal static void ShiftFormulaRows(ParsedTokens tokens, ChangeNotice notice)
        {
            tokens.RewindToEnd();
            while (!tokens.AtStart())
            {
                FormulaNode t = tokens.MovePrevious();


                DependentFunction dependent = t as DependentFunction;
                if (dependent != null)
                {
                    if (dependent.GetLocation().needsXlfnPrefix)
                    {
                        // Sheet index -1 looks the prefixed name up at workbook level. A name that
                        // is not found (negative index) is ignored.
                        int index = notice.Names.IndexOfNameInSheet(-1, dependent.GetLocation().GetXlfnName());
                        if (index >= 0) notice.MarkReferenced(index);
                    }
                    // A dependent-function token is fully handled here and never reaches the name
                    // handling below.
                    continue;
                }

                NamedReferenceBase name = t as NamedReferenceBase;
                if (name != null)
                {
                    // NameX tokens pointing at a sheet that ExternSheets reports as not internal
                    // refer to another workbook's names, so they are left untouched.
                    if (name.GetTokenClass() == FontIndex.NameX && !notice.ExternSheets.IsInternalSheet(name.GetIndex())) continue;

                    if (notice.NamesDeleted) OffsetNameIndex(name, notice);
                    else VisitDependentName(name, notice);
                }
            }
        }

        /// <summary>
        /// NameIndex is 1-based. For example, NameIndex 5 gives index 4; if notice.Offset(4)
        /// returns 2, index becomes 2 and NameIndex becomes 3. Indices outside the notice's count
        /// are left as they are.
        /// </summary>
        private static void OffsetNameIndex(NamedReferenceBase expr, ChangeNotice notice)
        {
            int index = expr.NameIndex - 1;
            if (index < 0 || index >= notice.get_Count()) return;

            int moveCount = notice.Offset(index);
            // A zero offset means no name before this one was removed, so the token stays as is.
            if (moveCount == 0) return;
            index -= moveCount;
            expr.NameIndex = index + 1;
        }


        /// <summary>
        /// Marks a name as used and then visits the tokens of that name's own formula with the same
        /// notice, so names used only through other names are marked too.
        /// </summary>
        private static void VisitDependentName(NamedReferenceBase expr, ChangeNotice notice)
        {
            int index = expr.NameIndex - 1;
            if (index < 0 || index >= notice.get_Count()) return;

            // The mark is set before the name's formula is visited. Any later arrival at the same
            // index, including through that formula, returns here, so each name is expanded at
            // most once per notice.
            if (notice.GetReferenced(index)) return;

            notice.MarkReferenced(index);

            NameRecord ds = notice.Names[index];
            ds.ApplyFormulaVisitor(notice);
        }


        /// <summary>
        /// Every RefRelative or AreaRelative token, reached from the end, is passed to
        /// tokens.ApplyReference with the given anchor and ProtectionKind. Other tokens are
        /// skipped.
        /// </summary>
        internal static void RewriteSheetRefs(ParsedTokens tokens, int left, int top, ProtectionKind shift)
        {
            tokens.RewindToEnd();
            while (!tokens.AtStart())
            {
                FormulaNode t = tokens.MovePrevious();

                switch (t.GetTokenClass())
                {
                    case FontIndex.RefRelative:
                    case FontIndex.AreaRelative:
                        tokens.ApplyReference(left, top, shift);
                        continue;
                }
            }
        }

        internal static int GetFormulaSize(ParsedTokens tokens, ChartKind biffVersion)
        {
            // The limit is checked before serializing. The exception carries the formula rendered
            // back to text with a leading '=' so the message shows which formula failed.
            if (tokens.offset > FlxConsts.Max_FormulaLen97_2003) FlxMessages.ThrowException(FlxErr.ErrFormulaTooLong, new object[] { "=" + FormulaConverter.ToFormulaString(tokens, 0, 0, null, null, FlxConsts.Max_FormulaStringConstant, false) });

            int unusedLength;
            // Serializes with no workbook only to measure the result. The length reported through
            // the out parameter is discarded and the byte array length is returned.
            byte[] fmla = FormulaSerializer.Serialize(null, tokens, biffVersion, out unusedLength);
            return fmla.Length;
        }



        internal static void WriteFormula(NamedRangeList workbook, IBinaryWriter io, ChartKind biffVersion, ParsedTokens tokens, bool writeParsedExpressionLength)
        {
            // Same length guard as GetFormulaSize.
            if (tokens.offset > FlxConsts.Max_FormulaLen97_2003) FlxMessages.ThrowException(FlxErr.ErrFormulaTooLong, new object[] { "=" + FormulaConverter.ToFormulaString(tokens, 0, 0, null, null, FlxConsts.Max_FormulaStringConstant, false) });

            int length;
            byte[] fmla = FormulaSerializer.Serialize(workbook, tokens, biffVersion, out length);
            // The prefix written is the length reported by Serialize, not fmla.Length, so the two
            // can differ. The ushort cast keeps only the low 16 bits.
            if (writeParsedExpressionLength) io.WriteUInt16((ushort)length);
            io.Write(fmla, fmla.Length);
        }
    }

    /// <summary>
    /// Base visitor that holds the shared arithmetic for shifting row and column indexes.
    /// Subclasses decide what each token kind means for their operation.
    /// </summary>
    internal abstract class RangeShiftVisitor
    {

        /// <summary>
        /// Hooks called by VisitTokens. The names are used as they stand; the token class that
        /// triggers each one is set by the switch in VisitTokens.
        /// </summary>
        protected abstract void RemapSheetIndex(FormulaNode expr, out bool done);
        protected abstract void VisitRowIndexRef(NamedReferenceBase expr);
        protected abstract void VisitSheetScopeRef(SheetNamedReference expr);
        protected abstract void VisitAreaRef(CellReference expr, bool rel);
        protected abstract void VisitArea(AreaReference expr, bool rel);
        protected abstract void VisitArrayFormula(ParsedTokens refExp, ArrayOperand nameExpr, bool inArrayFormula);
        protected abstract void VisitRelativeRef(WhatIfTableReference expr);
        protected abstract void VisitRelativeArea3DRef(IntegerPairOperand expr);





        /// <summary>
        /// Executes EACH expression on a RPN string and calls the protected abstracts acordingly.
        /// </summary>
        internal void VisitTokens(ParsedTokens tokens, bool relative)
        {
            // Walks forward from before the first token. VisitArrayFormula gets the token list
            // itself because its overrides remove the current token while this loop is running.
            tokens.SeekBeforeStart();
            while (!tokens.Eof())
            {
                FormulaNode t = tokens.MoveNext();
                switch (t.GetTokenClass())
                {
                    case FontIndex.ExpRef:
                        // ExpRef tokens carry an integer pair and go to the same hook as the other
                        // pair-based tokens.
                        VisitRelativeArea3DRef(t as IntegerPairOperand);
                        break;

                    case FontIndex.TableRef:
                        // A TableRef token that is not a WhatIfTableReference is skipped rather
                        // than passed on as null.
                        WhatIfTableReference a = t as WhatIfTableReference;
                        if (a != null) VisitRelativeRef(a);
                        break;

                    case FontIndex.Name:
                        VisitRowIndexRef(t as NamedReferenceBase);
                        break;

                    case FontIndex.Ref:
                    case FontIndex.RefN:
                    case FontIndex.RefRelative:
                        // For plain 2D references, the caller's relative flag decides whether
                        // relative coordinates are shifted.
                        VisitAreaRef(t as CellReference, relative);
                        break;

                    case FontIndex.Area:
                    case FontIndex.AreaN:
                    case FontIndex.AreaRelative:
                        VisitArea(t as AreaReference, relative);
                        break;

                    case FontIndex.MemArea:
                        VisitArrayFormula(tokens, t as ArrayOperand, relative);
                        break;

                    case FontIndex.NameX:
                        VisitSheetScopeRef(t as SheetNamedReference);
                        break;

                    case FontIndex.Ref3D:
                    case FontIndex.Ref3DN:
                        // For 3D references, the sheet is remapped first. Its done output, not the
                        // caller's flag, then decides whether relative coordinates are shifted, so
                        // only references that resolve to the sheet being edited move.
                        bool doneB;
                        RemapSheetIndex(t, out doneB);
                        VisitAreaRef(t as OffsetReference, doneB);
                        break;

                    case FontIndex.Area3D:
                    case FontIndex.Area3DN:
                        bool doneR;
                        RemapSheetIndex(t, out doneR);
                        VisitArea(t as OffsetAreaReference, doneR);
                        break;
                }
            }

        }

        /// <summary>
        /// Shifts one index by delOffset, working in long. When throwOnDelInsideRange is set,
        /// delOffset is negative and delIni is at least 0, an index inside the removed band
        /// [delIni, delIni - delOffset) raises ErrCantMovePartOfArrayFormula. For example, index 10
        /// with delIni 8 and delOffset -5 lies in 8..12 and fails; index 20 becomes 15. A delIni of
        /// -1 turns off the band test. Any result outside 0..maxIndex also fails.
        /// </summary>
        protected static void MoveIndexChecked(ref int lowerIndex, int delIni, int delOffset, int maxIndex, bool throwOnDelInsideRange)
        {
            long res = lowerIndex;
            if (throwOnDelInsideRange && delOffset < 0 && delIni >= 0 && res >= delIni && res < delIni - delOffset)
            {
                ErrorHandler.ThrowException(XlsErr.ErrCantMovePartOfArrayFormula);
                return;
            }
            res += delOffset;
            if (res < 0 || res > maxIndex)
            {
                ErrorHandler.ThrowException(XlsErr.ErrCantMovePartOfArrayFormula);
                return;
            }
            lowerIndex = (int)res;
        }

        /// <summary>
        /// Shifts a row or a column. Only a row or col should be passed.
        /// </summary>
        protected static int AdjustRefIndex(ReferenceBase exp, ref int lowerIndex, int upperIndex, int offset, int fullOffset, int index, bool rel, bool lowRelative, bool upRelative, int maxIndex, bool throwOnDelInsideRange)
        {
            // On the rel path, lowerIndex holds an offset from the formula's own position index,
            // and the return value is the absolute coordinate. A negative index leaves everything
            // unchanged.
            if (rel)
            {
                if (index < 0) return upperIndex;

                // Only one of the two sides may move. When both move, or neither does, the
                // distance between them is kept, so the stored offset stays.
                if (lowRelative ^ upRelative)
                {
                    // The band [offset, offset - fullOffset) is empty unless fullOffset is
                    // negative, so this applies only when rows or columns are removed. The
                    // reference is marked deleted, but its offset is still adjusted below.
                    if (throwOnDelInsideRange && offset >= 0 && lowerIndex >= offset && lowerIndex < offset - fullOffset)
                    {
                        exp.MarkAsDeleted();
                    }


                    // lowRelative alone adds fullOffset and upRelative alone subtracts it. For
                    // example, lowerIndex 3, index 10 and fullOffset 2 with only lowRelative give
                    // newLow = WrapOffset(5, max) and a result of WrapOffset(10 + newLow, max).
                    int delOffset = upRelative ? -fullOffset : fullOffset;
                    int newLow = ReferenceBase.WrapOffset(lowerIndex + delOffset, maxIndex);
                    lowerIndex = newLow;
                    upperIndex = ReferenceBase.WrapOffset(index + newLow, maxIndex);
                }
            }
            else if (lowRelative)
            {
                // Off the rel path, the stored value itself is absolute. The reference shifts it
                // through AdjustIndex, and the new value is both stored and returned.
                exp.AdjustIndex(ref lowerIndex, offset, fullOffset, maxIndex, throwOnDelInsideRange);
                upperIndex = lowerIndex;
            }
            return upperIndex;
        }
    }

    /// <summary>
    /// Visitor for inserting or moving cells, copying formulas between workbooks, and inserting
    /// sheets. All its state is fixed at construction and applied to each token in turn.
    /// </summary>
    internal class MoveRangeAdjuster : RangeShiftVisitor
    {
        /// <summary>
        /// The block being shifted. A shift count times its RowCount or ColCount gives the number
        /// of rows or columns a position moves.
        /// </summary>
        private TXlsCellRange dirtyRange;
        private int sourceTop;
        private int sourceLeft;
        /// <summary>
        /// Number of dirty-range heights to move. Negative values remove rows and positive values
        /// insert them.
        /// </summary>
        private int rowShift;
        private int colShift;
        /// <summary>
        /// Extra offsets added to coordinates that are not moved as relative ones, and to table
        /// references.
        /// </summary>
        private int colOffset;
        private int rowOffset;
        private ObjectLinkInfo linkInfo;
        private bool insertingSheet;
        private bool moveRel;
        private TokenCache listener;
        /// <summary>
        /// Copied once from linkInfo. It enables the "inside the dirty range" test for absolute
        /// coordinates.
        /// </summary>
        private bool isLinked;

        internal MoveRangeAdjuster(TXlsCellRange dirtyRange, int rowShift, int colShift, int rowOffset, int colOffset, ObjectLinkInfo linkInfo, bool insertingSheet, bool moveRel, int sourceTop, int sourceLeft, TokenCache listener)
        {
            this.dirtyRange = dirtyRange;
            this.sourceTop = sourceTop;
            this.sourceLeft = sourceLeft;
            this.rowShift = rowShift;
            this.colShift = colShift;
            this.rowOffset = rowOffset;
            this.colOffset = colOffset;
            this.linkInfo = linkInfo;
            this.insertingSheet = insertingSheet;
            this.moveRel = moveRel;
            isLinked = linkInfo.IsLinked;
            this.listener = listener;
        }

        #region Overrides
        /// <summary>
        /// Does nothing when there is no primary formula. Across workbooks, it imports the
        /// reference into the secondary table: a negative result adds a new entry built from the
        /// destination's sheet count and ushort.MaxValue, and ushort.MaxValue is kept as is. Within
        /// one workbook, done reports whether the reference resolves to the single sheet ObjectId.
        /// </summary>
        protected override void RemapSheetIndex(FormulaNode expr, out bool done)
        {
            done = false;
            if (linkInfo.GetPrimaryFormula() != null)
            {
                if (linkInfo.GetSecondaryFormula() != linkInfo.GetPrimaryFormula())
                {
                    int xpIndex = linkInfo.GetSecondaryFormula().ImportXti(expr.GetIndex(), linkInfo);
                    if (xpIndex < 0)
                    {
                        int externalBookIndex = linkInfo.GetSecondaryFormula().AddSheet(linkInfo.DestinationWorkbook.get_SheetCount(), ushort.MaxValue);
                        expr.SetIndex(externalBookIndex);
                        return;
                    }
                    else if (xpIndex == ushort.MaxValue)
                    {
                        expr.SetIndex(xpIndex);
                        return;
                    }
                    else
                    {
                        expr.SetIndex(xpIndex);
                        if (listener != null)
                        {
                            listener.AddSheets(linkInfo.GetSecondaryFormula().GetSheetRange(xpIndex));
                        }
                    }
                }
                else
                {
                    //If we are copy/inserting to a new position, change the reference index to the new sheet.
                    int index = linkInfo.GetPrimaryFormula().GetSingleSheetIndex(expr.GetIndex());

                    done = index == linkInfo.ObjectId;
                    // When a sheet is being inserted, references to the source sheet FirstIndex
                    // are redirected to a table entry for the new sheet ObjectId.
                    if (insertingSheet && index == linkInfo.FirstIndex)
                    {
                        expr.SetIndex(linkInfo.GetPrimaryFormula().AddSheet(linkInfo.SourceWorkbook.get_SheetCount(), linkInfo.ObjectId));
                    }

                    if (listener != null)
                    {
                        // In this branch the secondary table is the primary one, so the sheet
                        // range comes from the index just set.
                        listener.AddSheets(linkInfo.GetSecondaryFormula().GetSheetRange(expr.GetIndex()));
                    }
                }
            }
        }

        /// <summary>
        /// Searches the secondary name list from the end, so the highest matching position wins. A
        /// match needs the same sheet index and a name equal under a case-insensitive
        /// current-culture comparison. On success NameIndex is set to the 1-based position.
        /// </summary>
        private bool FindLocalName(int externalBookIndex, NamedReferenceBase expr, NameRecord def)
        {
            for (int i = linkInfo.GetSecondaryRange().Count - 1; i >= 0; i--)
            {
                NameRecord ddef = linkInfo.GetSecondaryRange()[i];
                if (ddef.SheetIndex == externalBookIndex && string.Equals(ddef.get_Name(), def.get_Name(), StringComparison.CurrentCultureIgnoreCase))
                {
                    expr.NameIndex = i + 1;
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Handles Name tokens and only runs when both a primary formula and a primary name list
        /// exist. NameIndex is 1-based, so position 0 in the list is NameIndex 1.
        /// </summary>
        protected override void VisitRowIndexRef(NamedReferenceBase expr)
        {

            if (linkInfo.GetPrimaryFormula() != null && linkInfo.GetPrimaryRange() != null)
            {
                NameRecord def = linkInfo.GetPrimaryRange()[expr.NameIndex - 1];
                int oldDefIndex = def.SheetIndex;

                if (linkInfo.GetPrimaryFormula() != linkInfo.GetSecondaryFormula())
                {
                    // Across workbooks, an existing name with the same text on SecondIndex is
                    // reused first. Only when none exists is a new one added.
                    if (!FindLocalName(linkInfo.SecondIndex, expr, def))
                    {
                        int externalDefIndex = linkInfo.SecondIndex;

                        if (def.SheetIndex < 0)
                        {
                            // Workbook-level names keep their negative sheet index in the target
                            // when they are procedures or have an empty formula. Every other name
                            // is scoped to SecondIndex.
                            if (def.get_IsProcedure() || def.Formula.Count == 0) externalDefIndex = def.SheetIndex;
                        }

                        NameRecord def2 = NameRecord.CreateNamed(def.get_Name(), externalDefIndex);
                        int defIdx;
                        bool found = linkInfo.GetSecondaryRange().TryAddName(def2, out defIdx);
                        // When TryAddName returns true, the slot at defIdx is replaced by a copy
                        // that CopyTo builds from the source name, the target sheet index, the
                        // offsets and linkInfo. Either way the token then points at defIdx.
                        if (found)
                        {
                            linkInfo.GetSecondaryRange()[defIdx] = def.CopyTo(externalDefIndex, rowOffset, colOffset, linkInfo);
                        }

                        expr.NameIndex = defIdx + 1;
                    }
                }
                else if (insertingSheet)
                {
                    // When inserting a sheet in the same workbook, names scoped to the source
                    // sheet or to the workbook are re-pointed to a same-named name on the new
                    // sheet. If none exists, the token keeps its old name.
                    if (oldDefIndex == linkInfo.FirstIndex || oldDefIndex < 0) FindLocalName(linkInfo.ObjectId, expr, def);
                }
            }
        }

        /// <summary>
        /// Only across workbooks: ImportName returns the new sheet index and updates the name
        /// position through tempPos.
        /// </summary>
        private void ImportSheetName(SheetNamedReference expr)
        {
            if (linkInfo.GetPrimaryFormula() != null && linkInfo.GetPrimaryFormula() != linkInfo.GetSecondaryFormula())
            {
                int tempPos = expr.NameIndex;
                expr.SetIndex(linkInfo.GetSecondaryFormula().ImportName(expr.GetIndex(), ref tempPos, linkInfo));
                expr.NameIndex = tempPos;
            }

        }


        /// <summary>
        /// A NameX token whose sheet the primary table calls internal is treated like a local name,
        /// and then its sheet index is remapped. The done result is not used here. Any other NameX
        /// is imported as an external name.
        /// </summary>
        protected override void VisitSheetScopeRef(SheetNamedReference expr)
        {
            int index = expr.GetIndex();
            if (linkInfo.GetPrimaryFormula() != null)
            {
                if (linkInfo.GetPrimaryFormula().IsInternalSheet(index))
                {
                    VisitRowIndexRef(expr);
                    bool done;
                    RemapSheetIndex(expr, out done);
                    return;
                }
                ImportSheetName(expr);
            }

        }
        /// <summary>
        /// For a reference whose IsRange is true, components not flagged relative are skipped.
        /// Otherwise the offset is applied with delIni -1, so there is no deleted-band test.
        /// Relative components under moveRel are moved only when inLinkedRange.
        /// </summary>
        private void AdjustAbsoluteIndex(ReferenceBase exp, ref int idxVal, int offset, int maxIndex, bool isRelative, bool inLinkedRange)
        {
            if (exp.IsRange() && !isRelative) return;
            bool relativeMove = moveRel && isRelative;
            if (!relativeMove || inLinkedRange) exp.AdjustIndex(ref idxVal, -1, offset, maxIndex, true);
        }

        /// <summary>
        /// In this order: the shift for the dirty range (rel path only), then the extra row and
        /// column offsets, then reporting the stored coordinates to the listener.
        /// </summary>
        protected override void VisitAreaRef(CellReference expr, bool rel)
        {
            int row = expr.row;
            int col = expr.column;

            if (rel)
            {
                bool rowRel = expr.IsRange() && !expr.rowRelative;
                bool colRel = expr.IsRange() && !expr.columnRelative;
                // Components that take the rel path store an offset, so the absolute row and
                // column are rebuilt from the formula's position (sourceTop, sourceLeft) before
                // being tested against the dirty range.
                if (rowRel) row = ReferenceBase.WrapRow(sourceTop + row, ProtectionKind.Wrap);
                if (colRel) col = ReferenceBase.WrapColumn(sourceLeft + col, ProtectionKind.Wrap);
                // lower and right say whether the formula cell itself lies at or past the dirty
                // range. upper and left say the same for the referenced cell. They become
                // lowRelative and upRelative in AdjustRefIndex.
                bool lower = sourceTop >= dirtyRange.Top && dirtyRange.HasCol(sourceLeft);
                bool right = sourceLeft >= dirtyRange.Left && dirtyRange.HasRow(sourceTop);
                bool upper = row >= dirtyRange.Top && dirtyRange.HasCol(col);
                bool left = col >= dirtyRange.Left && dirtyRange.HasRow(row);

                // Example: dirty rows 5..9 with rowShift 1 give fullOffset 5. A formula in row 2
                // pointing to row 6 (offset 4) has only the referenced side moving, so the offset
                // becomes 9 and the row 11.
                row = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.row, row, dirtyRange.Top, rowShift * dirtyRange.RowCount, sourceTop, rowRel, upper, lower, FlxConsts.Max_Rows, true);
                col = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.column, col, dirtyRange.Left, colShift * dirtyRange.ColCount, sourceLeft, colRel, left, right, FlxConsts.Max_Columns, true);
            }

            // The extra offsets reach relative coordinates under moveRel only when the final cell
            // lies inside the dirty range of a linked operation.
            bool sheetRel = isLinked && dirtyRange.HasRow(row) && dirtyRange.HasCol(col);
            AdjustAbsoluteIndex(expr, ref expr.row, rowOffset, FlxConsts.Max_Rows, expr.rowRelative, sheetRel);
            AdjustAbsoluteIndex(expr, ref expr.column, colOffset, FlxConsts.Max_Columns, expr.columnRelative, sheetRel);
            if (listener != null)
            {
                listener.AddRow(expr.row);
                listener.AddCol(expr.column);
            }
        }


        /// <summary>
        /// Same as VisitAreaRef for the four corners of an area. Rows are handled first and columns
        /// second. Removals (negative shifts) are given to AdjustForRowRange or
        /// AdjustForColumnRange, and insertions use AdjustRefIndex on each end.
        /// </summary>
        protected override void VisitArea(AreaReference expr, bool rel)
        {
            int fromRow = expr.firstRow;
            int toRow = expr.secondRow;
            int fromCol = expr.firstColumn;
            int toCol = expr.secondColumn;

            if (rel)
            {
                bool fromRowRel = expr.IsRange() && !expr.firstRowRelative;
                bool fromColRel = expr.IsRange() && !expr.firstColumnRelative;
                bool toRowRel = expr.IsRange() && !expr.secondRowRelative;
                bool toColRel = expr.IsRange() && !expr.secondColumnRelative;
                if (fromRowRel) fromRow = ReferenceBase.WrapRow(sourceTop + fromRow, ProtectionKind.Wrap);
                if (fromColRel) fromCol = ReferenceBase.WrapColumn(sourceLeft + fromCol, ProtectionKind.Wrap);
                if (toRowRel) toRow = ReferenceBase.WrapRow(sourceTop + toRow, ProtectionKind.Wrap);
                if (toColRel) toCol = ReferenceBase.WrapColumn(sourceLeft + toCol, ProtectionKind.Wrap);

                // Only an area whose two column ends both fall within the dirty columns is touched
                // by a row shift.
                bool rowArea = dirtyRange.HasCol(fromCol) && dirtyRange.HasCol(toCol);

                if (rowArea && rowShift < 0)
                {
                    expr.AdjustForRowRange(sourceTop, rowShift, dirtyRange);
                }


                if (rowShift > 0)
                {

                    bool lower = sourceTop >= dirtyRange.Top && dirtyRange.HasCol(sourceLeft);
                    // A start row above the dirty top never moves. An end row at Max_Rows is held
                    // too, so a reference that runs to the last row keeps running to it.
                    bool upperLeft = fromRow < dirtyRange.Top ? false : rowArea;
                    bool upperRight = (toRow < dirtyRange.Top || toRow == FlxConsts.Max_Rows) ? false : rowArea;

                    fromRow = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.firstRow, fromRow, dirtyRange.Top, rowShift * dirtyRange.RowCount, sourceTop, fromRowRel, upperLeft, lower, FlxConsts.Max_Rows, true);
                    toRow = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.secondRow, toRow, dirtyRange.Top, rowShift * dirtyRange.RowCount, sourceTop, toRowRel, upperRight, lower, FlxConsts.Max_Rows, true);
                }

                // Tested with the row values after the row pass, so a row shift can change whether
                // the column shift applies.
                bool colArea = dirtyRange.HasRow(fromRow) && dirtyRange.HasRow(toRow);

                if (colArea && colShift < 0)
                {
                    expr.AdjustForColumnRange(sourceLeft, colShift, dirtyRange);
                }

                if (colShift > 0)
                {
                    bool right = sourceLeft >= dirtyRange.Left && dirtyRange.HasRow(sourceTop);
                    bool upperLeft = fromCol < dirtyRange.Left ? false : colArea;
                    bool upperRight = (toCol < dirtyRange.Left || toCol == FlxConsts.Max_Columns) ? false : colArea;

                    fromCol = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.firstColumn, fromCol, dirtyRange.Left, colShift * dirtyRange.ColCount, sourceLeft, fromColRel, upperLeft, right, FlxConsts.Max_Columns, true);
                    toCol = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.secondColumn, toCol, dirtyRange.Left, colShift * dirtyRange.ColCount, sourceLeft, toColRel, upperRight, right, FlxConsts.Max_Columns, true);
                }
            }

            // Each corner is tested on its own against the dirty range, so one end of an area can
            // get the extra offset while the other does not.
            bool fromSheetRel = isLinked && dirtyRange.HasRow(fromRow) && dirtyRange.HasCol(fromCol);
            bool toSheetRel = isLinked && dirtyRange.HasRow(toRow) && dirtyRange.HasCol(toCol);

            AdjustAbsoluteIndex(expr, ref expr.firstRow, rowOffset, FlxConsts.Max_Rows, expr.firstRowRelative, fromSheetRel);
            AdjustAbsoluteIndex(expr, ref expr.firstColumn, colOffset, FlxConsts.Max_Columns, expr.firstColumnRelative, fromSheetRel);
            AdjustAbsoluteIndex(expr, ref expr.secondRow, rowOffset, FlxConsts.Max_Rows, expr.secondRowRelative, toSheetRel);
            AdjustAbsoluteIndex(expr, ref expr.secondColumn, colOffset, FlxConsts.Max_Columns, expr.secondColumnRelative, toSheetRel);
            if (listener != null)
            {
                listener.AddRow(expr.firstRow);
                listener.AddRow(expr.secondRow);

                listener.AddCol(expr.firstColumn);
                listener.AddCol(expr.secondColumn);

            }
        }


        /// <summary>
        /// Removes the MemArea token and steps back so the walk in VisitTokens continues with the
        /// token that followed the removed one.
        /// </summary>
        protected override void VisitArrayFormula(ParsedTokens refExp, ArrayOperand nameExpr, bool inArrayFormula)
        {
            refExp.RemoveCurrent();
            refExp.StepBack();
        }

        protected override void VisitRelativeRef(WhatIfTableReference expr)
        {
            AdjustTableRef(ref expr.RowOffset, ref expr.ColumnOffset);
        }


        protected override void VisitRelativeArea3DRef(IntegerPairOperand expr)
        {
            AdjustTableRef(ref expr.FirstIndex, ref expr.SecondIndex);

        }


        /// <summary>
        /// Moves a stored row and column pair. LastRow is set to -2 before any early return.
        /// Nothing moves unless the formula is on the edited sheet and no sheet is being inserted.
        /// </summary>
        private void AdjustTableRef(ref int firstRow, ref int firstCol)
        {
            if (listener != null) listener.LastRow = -2;

            if (linkInfo.FirstIndex != linkInfo.ObjectId || insertingSheet) return;

            // Example: dirty rows 5..9 with rowShift 1 move row 7 to 12. With rowShift -1, row 7
            // lies in the removed band 5..9 and raises ErrCantMovePartOfArrayFormula.
            if (firstRow >= dirtyRange.Top && dirtyRange.HasCol(firstCol))
                RangeShiftVisitor.MoveIndexChecked(ref firstRow, dirtyRange.Top, rowShift * dirtyRange.RowCount, FlxConsts.Max_Rows, true);
            // delIni -1 turns off the band test, so only the 0..Max_Rows limit applies to the
            // extra offset.
            RangeShiftVisitor.MoveIndexChecked(ref firstRow, -1, rowOffset, FlxConsts.Max_Rows, true);

            // The column test uses the row as already moved.
            if (firstCol >= dirtyRange.Left && dirtyRange.HasRow(firstRow))
                RangeShiftVisitor.MoveIndexChecked(ref firstCol, dirtyRange.Left, colShift * dirtyRange.ColCount, FlxConsts.Max_Columns, true);
            RangeShiftVisitor.MoveIndexChecked(ref firstCol, -1, colOffset, FlxConsts.Max_Columns, true);

        }
        #endregion
    }

    /// <summary>
    /// Visitor that relocates the cells of dirtyRange to the area named by destTop and destLeft.
    /// References into that destination from outside the source are marked deleted. Names and NameX
    /// tokens are left unchanged.
    /// </summary>
    internal class DeleteRangeAdjuster : RangeShiftVisitor
    {
        private TXlsCellRange dirtyRange;
        private int sourceTop;
        private int sourceLeft;
        private int destTop;
        private int destLeft;
        private ObjectLinkInfo linkInfo;
        private TokenCache listener;

        internal DeleteRangeAdjuster(TXlsCellRange dirtyRange, int sourceTop, int sourceLeft, int destTop, int destLeft, ObjectLinkInfo linkInfo, TokenCache listener)
        {
            this.dirtyRange = dirtyRange;
            this.sourceTop = sourceTop;
            this.sourceLeft = sourceLeft;
            this.destTop = destTop;
            this.destLeft = destLeft;
            this.linkInfo = linkInfo;
            this.listener = listener;
        }

        /// <summary>
        /// Never changes the sheet index. It only reports whether the reference resolves to
        /// ObjectId and records the sheet range for the listener.
        /// </summary>
        protected override void RemapSheetIndex(FormulaNode expr, out bool done)
        {
            done = false;

            if (linkInfo.GetPrimaryFormula() != null)
            {
                int index = linkInfo.GetPrimaryFormula().GetSingleSheetIndex(expr.GetIndex());

                done = index == linkInfo.ObjectId;

                if (listener != null)
                {
                    listener.AddSheets(linkInfo.GetPrimaryFormula().GetSheetRange(expr.GetIndex()));
                }
            }
        }




        protected override void VisitRowIndexRef(NamedReferenceBase expr)
        {
        }


        protected override void VisitSheetScopeRef(SheetNamedReference expr)
        {
        }





        /// <summary>
        /// References whose target is outside the source block but inside the area that
        /// dirtyRange.Offset(destTop, destLeft) returns are marked deleted. All others are shifted
        /// by the distance between destTop or destLeft and the dirty range's origin, with the
        /// deleted-band test off.
        /// </summary>
        protected override void VisitAreaRef(CellReference expr, bool rel)
        {
            int row = expr.row;
            int col = expr.column;

            if (rel)
            {
                TXlsCellRange copyAreaInNewPos = dirtyRange.Offset(destTop, destLeft);

                bool rowRel = expr.IsRange() && !expr.rowRelative;
                bool colRel = expr.IsRange() && !expr.columnRelative;
                if (rowRel) row = ReferenceBase.WrapRow(sourceTop + row, ProtectionKind.Wrap);
                if (colRel) col = ReferenceBase.WrapColumn(sourceLeft + col, ProtectionKind.Wrap);
                // sourceSheet is true when the referenced cell is inside the source block, and
                // sourceCell when the formula cell is. Only one of them being true changes a
                // stored offset.
                bool sourceSheet = dirtyRange.HasRow(row) && dirtyRange.HasCol(col);
                bool sourceCell = dirtyRange.HasRow(sourceTop) && dirtyRange.HasCol(sourceLeft);
                if (!sourceSheet && copyAreaInNewPos.HasRow(row) && copyAreaInNewPos.HasCol(col))
                {
                    expr.MarkAsDeleted();
                }
                else
                {
                    row = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.row, row, 0, destTop - dirtyRange.Top, sourceTop, rowRel, sourceSheet, sourceCell, FlxConsts.Max_Rows, false);
                    col = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.column, col, 0, destLeft - dirtyRange.Left, sourceLeft, colRel, sourceSheet, sourceCell, FlxConsts.Max_Columns, false);
                }
            }

            // Reports the locally computed coordinates, not the stored fields, so on the rel path
            // these are absolute positions.
            if (listener != null)
            {
                listener.AddRow(row);
                listener.AddCol(col);
            }
        }

        /// <summary>
        /// Same as VisitAreaRef, except that an area counts as inside the source or the destination
        /// only when all four corners are inside.
        /// </summary>
        protected override void VisitArea(AreaReference expr, bool rel)
        {
            int fromRow = expr.firstRow;
            int toRow = expr.secondRow;
            int fromCol = expr.firstColumn;
            int toCol = expr.secondColumn;

            if (rel)
            {
                TXlsCellRange copyAreaInNewPos = dirtyRange.Offset(destTop, destLeft);

                bool fromRowRel = expr.IsRange() && !expr.firstRowRelative;
                bool fromColRel = expr.IsRange() && !expr.firstColumnRelative;
                bool toRowRel = expr.IsRange() && !expr.secondRowRelative;
                bool toColRel = expr.IsRange() && !expr.secondColumnRelative;
                if (fromRowRel) fromRow = ReferenceBase.WrapRow(sourceTop + fromRow, ProtectionKind.Wrap);
                if (fromColRel) fromCol = ReferenceBase.WrapColumn(sourceLeft + fromCol, ProtectionKind.Wrap);
                if (toRowRel) toRow = ReferenceBase.WrapRow(sourceTop + toRow, ProtectionKind.Wrap);
                if (toColRel) toCol = ReferenceBase.WrapColumn(sourceLeft + toCol, ProtectionKind.Wrap);
                bool sourceSheet = dirtyRange.HasRow(fromRow) && dirtyRange.HasCol(fromCol) && dirtyRange.HasRow(toRow) && dirtyRange.HasCol(toCol);
                bool sourceCell = dirtyRange.HasRow(sourceTop) && dirtyRange.HasCol(sourceLeft);
                if (!sourceSheet && copyAreaInNewPos.HasRow(fromRow) && copyAreaInNewPos.HasCol(fromCol) && copyAreaInNewPos.HasRow(toRow) && copyAreaInNewPos.HasCol(toCol))
                {
                    expr.MarkAsDeleted();
                }
                else
                {
                    fromRow = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.firstRow, fromRow, 0, destTop - dirtyRange.Top, sourceTop, fromRowRel, sourceSheet, sourceCell, FlxConsts.Max_Rows, false);
                    fromCol = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.firstColumn, fromCol, 0, destLeft - dirtyRange.Left, sourceLeft, fromColRel, sourceSheet, sourceCell, FlxConsts.Max_Columns, false);

                    toRow = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.secondRow, toRow, 0, destTop - dirtyRange.Top, sourceTop, toRowRel, sourceSheet, sourceCell, FlxConsts.Max_Rows, false);
                    toCol = RangeShiftVisitor.AdjustRefIndex(expr, ref expr.secondColumn, toCol, 0, destLeft - dirtyRange.Left, sourceLeft, toColRel, sourceSheet, sourceCell, FlxConsts.Max_Columns, false);
                }
            }

            if (listener != null)
            {
                listener.AddRow(fromRow);
                listener.AddRow(toRow);
                listener.AddCol(fromCol);
                listener.AddCol(toCol);
            }
        }


        /// <summary>
        /// Same removal and cursor step as MoveRangeAdjuster.VisitArrayFormula.
        /// </summary>
        protected override void VisitArrayFormula(ParsedTokens refExp, ArrayOperand nameExpr, bool inArrayFormula)
        {
            refExp.RemoveCurrent();
            refExp.StepBack();
        }
        protected override void VisitRelativeRef(WhatIfTableReference expr)
        {
            AdjustTableRef(ref expr.RowOffset, ref expr.ColumnOffset);
        }


        protected override void VisitRelativeArea3DRef(IntegerPairOperand expr)
        {
            AdjustTableRef(ref expr.FirstIndex, ref expr.SecondIndex);
        }

        /// <summary>
        /// Only on the edited sheet. A pair inside the source block moves by the same deltas as
        /// cell references, with no band test. A pair inside the destination area instead raises
        /// ErrInternal.
        /// </summary>
        private void AdjustTableRef(ref int firstRow, ref int firstCol)
        {
            if (listener != null) listener.LastRow = -2;

            if (linkInfo.FirstIndex != linkInfo.ObjectId) return;

            TXlsCellRange copyAreaInNewPos = dirtyRange.Offset(destTop, destLeft);

            if (dirtyRange.HasRow(firstRow) && dirtyRange.HasCol(firstCol))
            {
                RangeShiftVisitor.MoveIndexChecked(ref firstRow, -1, destTop - dirtyRange.Top, FlxConsts.Max_Rows, false);
                RangeShiftVisitor.MoveIndexChecked(ref firstCol, -1, destLeft - dirtyRange.Left, FlxConsts.Max_Columns, false);
            }
            else if (copyAreaInNewPos.HasRow(firstRow) && copyAreaInNewPos.HasCol(firstCol))
            {
                FlxMessages.ThrowException(FlxErr.ErrInternal);
            }
        }
    }


    /// <summary>
    /// Edits TXlsCellRange bounds in place. Start bounds raise an error past the maximum, while end
    /// bounds are clamped to it.
    /// </summary>
    internal static class RangeBoundsUpdater
    {

        /// <summary>
        /// Each bound moves by count times move once it is at or past the matching bound of
        /// newArea. Top is compared with newArea.Top but Bottom with newArea.Bottom. Example: rows
        /// 10..20 with newArea rows 5..7 and moveRow 1 become 13..23.
        /// </summary>
        internal static void ShiftRangeOnInsert(TXlsCellRange areaToExpand, TXlsCellRange newArea, int moveRow, int moveCol)
        {

            { int v = areaToExpand.Top; ExpandStart(ref v, newArea.Top, FlxConsts.Max_Rows, newArea.RowCount, moveRow, XlsErr.ErrTooManyRows); areaToExpand.Top = v; }
            { int v = areaToExpand.Bottom; ExpandEnd(ref v, newArea.Bottom, FlxConsts.Max_Rows, newArea.RowCount, moveRow); areaToExpand.Bottom = v; }


            { int v = areaToExpand.Left; ExpandStart(ref v, newArea.Left, FlxConsts.Max_Columns, newArea.ColCount, moveCol, XlsErr.ErrTooManyColumns); areaToExpand.Left = v; }
            { int v = areaToExpand.Right; ExpandEnd(ref v, newArea.Right, FlxConsts.Max_Columns, newArea.ColCount, moveCol); areaToExpand.Right = v; }

        }

        /// <summary>
        /// The error receives 1-based values, val + 1 and max + 1.
        /// </summary>
        private static void ExpandStart(ref int val, int refAreaVal, int max, int count, int item, XlsErr errorAtTopIfLarger)
        {
            if (val >= refAreaVal)
            {
                val = val + count * item;
                if (val > max) ErrorHandler.ThrowException(errorAtTopIfLarger, val + 1, max + 1);
            }

        }

        /// <summary>
        /// A bound already at max stays there when shrinking (negative item), so a range that runs
        /// to the last row or column keeps doing so. Growth past max is clamped.
        /// </summary>
        private static void ExpandEnd(ref int val, int refAreaVal, int max, int count, int item)
        {
            if (val >= refAreaVal)
            {
                if (val < max || item >= 0) val = val + count * item;
                if (val > max) val = max;
            }
        }


        /// <summary>
        /// Does nothing unless exprRange lies wholly inside copyArea. Otherwise it moves all four
        /// bounds by the same amount, so the top-left lands on newAreaTop and newAreLeft and the
        /// size is kept.
        /// </summary>
        internal static void MoveRangeTo(TXlsCellRange exprRange, TXlsCellRange copyArea, int newAreaTop, int newAreLeft)
        {
            if (exprRange.Top < copyArea.Top || exprRange.Bottom > copyArea.Bottom || exprRange.Left < copyArea.Left || exprRange.Right > copyArea.Right) return;

            int moveRow = newAreaTop - exprRange.Top;
            int moveCol = newAreLeft - exprRange.Left;

            { int v = exprRange.Top; MoveBound(ref v, moveRow, FlxConsts.Max_Rows, XlsErr.ErrTooManyRows); exprRange.Top = v; }
            { int v = exprRange.Bottom; MoveBound(ref v, moveRow, FlxConsts.Max_Rows, XlsErr.ErrTooManyRows); exprRange.Bottom = v; }

            { int v = exprRange.Left; MoveBound(ref v, moveCol, FlxConsts.Max_Columns, XlsErr.ErrTooManyColumns); exprRange.Left = v; }
            { int v = exprRange.Right; MoveBound(ref v, moveCol, FlxConsts.Max_Columns, XlsErr.ErrTooManyColumns); exprRange.Right = v; }

        }

        private static void MoveBound(ref int val, int move, int max, XlsErr errorAtTopIfLarger)
        {
            val = val + move;
            if (val > max) ErrorHandler.ThrowException(errorAtTopIfLarger, val + 1, max + 1);
        }
    }

    /// <summary>
    /// Record that, when added to a workbook, passes itself to the workbook's header and footer
    /// picture collection with the reader and false.
    /// </summary>
    internal class ExternNameFormulaToken : RecordBase
    {
        internal ExternNameFormulaToken(int sheet, byte[] fmla)
            : base(sheet, fmla)
        { }

        internal override void AddTo(WorkbookModel workbook, ApplyContext context)
        {
            workbook.GetHeaderFooterPictures().AddRecord(context.Reader, this, false);
        }


    }

    /// <summary>
    /// Record that, when visited while building a chart sheet, registers itself as a header or
    /// footer picture. The final flag is true only for chart sheets.
    /// </summary>
    internal class ChartReferenceToken : BiffRecord2
    {
        internal ChartReferenceToken(int sheet, byte[] fmla)
            : base(sheet, fmla)
        { }

        internal override void Accept(ChartBuildContext context, int row, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.HeaderFooterPictures.AddHeaderFooterPicture(writer, context.OwnerWorkbook, this, context.get_SheetType() == TSheetType.Chart);
        }
    }

    /// <summary>
    /// Maps old indices to new ones. Add fails on a duplicate key, as Dictionary.Add does, while
    /// the indexer setter adds or overwrites.
    /// </summary>
    internal class IndexMap
    {
        private Dictionary<int, int> _dic;

        internal IndexMap()
        {
            _dic = new Dictionary<int, int>();
        }

        internal void Add(int oldIndex, int newIndex)
        {
            _dic.Add(oldIndex, newIndex);
        }


        internal int this[int oldIndex]
        {
            get
            {
                int res;
                // An unknown old index is treated as invalid file data and raises ErrExcelInvalid.
                if (!_dic.TryGetValue(oldIndex, out res)) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
                return res;
            }
            set
            {
                _dic[oldIndex] = value;
            }
        }

        /// <summary>
        /// Returns the dictionary's live key view, so later Add calls show up in it.
        /// </summary>
        internal Dictionary<int, int>.KeyCollection GetKeys()
        {
            return _dic.Keys;
        }

        /// <summary>
        /// Lowers by one every new index greater than oldIndex. For example, {0→3, 1→5, 2→1} with
        /// oldIndex 2 becomes {0→2, 1→4, 2→1}.
        /// </summary>
        internal void DecrementAbove(int oldIndex)
        {

            // The keys are copied first so the dictionary is not written while its own key
            // collection is being enumerated.
            List<int> keys = new List<int>(_dic.Keys);


            foreach (int key in keys)
            {
                if (_dic[key] > oldIndex)
                    _dic[key] = _dic[key] - 1;
            }
        }
    }
}
