/*
 * An Escher container that owns a list of child records and builds them while reading. For each
 * new header it picks a record class by type, then feeds the stream to the last child until that
 * child is complete, adding its size to its own read position. Writing, size, position shifting
 * and range moves handle the container first and then each child in order. Path resolvers walk the
 * tree from a page's top container using backslash-separated child indexes, with optional prefixes
 * for a page number, a name or an id.
 */
namespace XlsRecords
{
    using System;
    using FlexCel.Core;
    using FlexCel.XlsAdapter;

    internal class ShapeContainer : EscherRecord
    {
        /// <summary>
        /// Child records in stream order. While ReadRecord runs, the last entry is the one still
        /// being filled.
        /// </summary>
        internal ObjectList2 Children;

        internal ShapeContainer(RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
            InitChildren();
        }

        /// <summary>
        /// Shared by the constructor and CloneRecord, so a clone gets its own list instead of using
        /// the source's.
        /// </summary>
        private void InitChildren()
        {
            Children = new ObjectList2();
        }

        internal override void Release()
        {
            base.Release();
            // The container owns its children, so releasing it disposes them all.
            Children.DisposeAll();
        }

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            ShapeContainer Result = (ShapeContainer)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            // A fresh list is made before copying, so the copied children, moved by the same
            // offsets, land in the clone's list and not the source's.
            Result.InitChildren();
            Result.Children.CopyFrom(rowOfs, colOfs, Children, newSheetParts, newDrawings, links);
            return Result;
        }

        internal ObjectList2 GetChildren()
        {
            return Children;
        }

        internal override void ReadRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
        {
            // Reading continues until this container has all its data or the block ends. A partly
            // read child is resumed on the next call because it is still the last entry in
            // Children.
            int StreamSize = stm.DataLength();
            RecordHeader2 tmp = new RecordHeader2();

           // A position beyond the block's length means the stream is invalid.
           if (filepos > StreamSize) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);

            while (!IsFullyRead() && filepos < StreamSize)
            {
                // With no further block and the data used up, reading stops here, and a later call
                // can carry on.
                if (stm.fNextRecord == null && filepos == stm.fData.Length)
                    return; // must allow empty continue blocks.

                // A new header is read only when there are no children yet or the previous child
                // is complete; otherwise the bytes belong to the last child.
                if (Children.Count == 0 || LastChild().IsFullyRead())
                {
                    ByteBufferHelper.CopyRecordChain(ref stm, ref filepos, tmp.get_Data());
                    // Container types get a container class that reads its own children, and all
                    // other types get a leaf record class.
                    if (EscherRecord.IsContainer(tmp.GetRecordType()))
                    {
                        switch ((ErrorCode)tmp.get_Id())
                        {
                            case ErrorCode.ESCHERBSTORECONTAINER:
                                Children.Add(new BlipStoreContainer(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERSPGRCONTAINER:
                                Children.Add(new ActiveShapeHolder(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERSPCONTAINER:
                                Children.Add(new RowShapeContainer(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERSOLVERCONTAINER:
                                Children.Add(new SolverContainer(tmp, fDrawings, fSheetParts, this));
                                break;
                            default:
                                Children.Add(new ShapeContainer(tmp, fDrawings, fSheetParts, this));
                                break;
                        }
                    }
                    else
                    {
                        switch ((ErrorCode)tmp.get_Id())
                        {
                            case ErrorCode.ESCHERCLIENTDATA:
                                Children.Add(new ObjectRecord2(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERCLIENTTEXTBOX:
                                Children.Add(new CellFormat(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERCLIENTANCHOR:
                                // The same record type becomes a HeaderFooterRecord when copy is
                                // set and a ClientAnchorRecord2 otherwise.
                                if (copy)
                                    Children.Add(new HeaderFooterRecord(tmp, fDrawings, fSheetParts, this));
                                else
                                    Children.Add(new ClientAnchorRecord2(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERCHILDANCHOR:
                                Children.Add(new DrawingPointAnchor(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERBSE:
                                Children.Add(new BlipRecord(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERDG:
                                Children.Add(new DrawingGroupRecord(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERDGG:
                                Children.Add(new DrawingGroupIdTable(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERSP:
                                Children.Add(new DrawingShape(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERSPGR:
                                Children.Add(new ClientAnchorRecord(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHEROPT:
                                // Unlike the other children, this record is also added to the
                                // shape index right after it is listed.
                                EscherReader SpgrContainer = new EscherReader(tmp, fDrawings, fSheetParts, this);
                                Children.Add(SpgrContainer);
                                SpgrContainer.AddToShapeIndex();
                                break;
                            case ErrorCode.ESCHERSPLITMENUCOLORS:
                                Children.Add(new DefaultShapeRecord(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERCONNECTORRULE:
                                Children.Add(new ShapeRecordDx(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERALIGNRULE:
                                Children.Add(new ShapeRecordDy(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERARCRULE:
                                Children.Add(new ShapeRecordDz(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERCALLOUTRULE:
                                Children.Add(new ShapeRecordEa(tmp, fDrawings, fSheetParts, this));
                                break;
                            case ErrorCode.ESCHERTEXTBOX:
                            case ErrorCode.ESCHERANCHOR:
                            case ErrorCode.ESCHERCLIENTRULE:
                            case ErrorCode.ESCHERCLSID:
                            // The listed types and any unknown type all fall back to
                            // GenericShapeRecord.
                            default:
                                Children.Add(new GenericShapeRecord(tmp, fDrawings, fSheetParts, this));
                                break;
                        }
                    }
                }

                // The last child reads what this block gives it. Once it is complete, its full
                // size counts toward this container's read position and its completion hook runs.
                LastChild().ReadRecord(ref stm, ref filepos, copy, isFirstRecord);
                if (LastChild().IsFullyRead())
                {
                    fDataPosition += (int)LastChild().GetDataSize();
                    LastChild().OnFullyRead();
                }
            }
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
        {
            // The base record is written before the children, the same order in which ReadRecord
            // meets them.
            base.WriteTo(writer, context, breaks);

            Children.WriteAll(writer, context, breaks);
        }

        internal override long GetDataSize()
        {
            // Size is the base size plus the children's total, so a nested container includes all
            // of its descendants.
            return base.GetDataSize() + Children.GetTotalSize();
        }

        internal override bool TryReadNext(ref WrapKind clientType)
        {
            // An empty container has nothing to read next.
            if (Children.Count == 0)
                return false;
            return LastChild().TryReadNext(ref clientType);
        }

        internal override void ApplyProperties(ShapeProperties clientData, bool copied)
        {
            // Properties go to the most recently added child, and LastChild throws if there is
            // none.
            LastChild().ApplyProperties(clientData, copied);
        }

        internal EscherRecord LastChild()
        {
            // An empty list raises a loading error rather than an index error.
            if (Children.Count == 0)
                ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);

            return Children[Children.Count - 1];
        }

        internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
        {
            // Positions are shifted depth-first, this record and then each child in order. The
            // same counters are threaded through, so each record starts where the previous one
            // ended.
            base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
            }
        }

        internal override void ApplyRange(TXlsCellRange rangeToMove, int rowMove, int colMove, ObjectLinkInfo links, bool forced)
        {
            // Range moves reach every descendant through the children's own overrides.
            base.ApplyRange(rangeToMove, rowMove, colMove, links, forced);
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].ApplyRange(rangeToMove, rowMove, colMove, links, forced);
            }
        }

        internal override void ClearRange(TXlsCellRange rangeToMove, int rowMove, int colMove, ObjectLinkInfo links)
        {
            base.ClearRange(rangeToMove, rowMove, colMove, links);
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].ClearRange(rangeToMove, rowMove, colMove, links);
            }
        }

        internal override T0 GetChild<T0>()
        {
            // Only direct children are searched. The first one of type T0 is returned, and null if
            // none matches.
            for (int i = 0; i < Children.Count; i++)
            {
                T0 Result = Children[i] as T0;
                if (Result != null) return Result;
            }

            return default(T0);
        }

        internal static ShapeContainer ResolveCellGroup(WorksheetParts dg, int pageIndex, string objPath)
        {           
            // The original path is kept for error messages because ParsePageIndex changes objPath.
            string error = objPath;

            if (objPath != null)
            {
                // A leading backslash carries a 1-based page number. For example, \2\0\3 selects
                // page index 1 and leaves the path 0\3.
                if (objPath.StartsWith("\\", StringComparison.InvariantCulture))
                {
                    ParsePageIndex(ref pageIndex, ref objPath);
                }
                else if (objPath.StartsWith("@", StringComparison.InvariantCulture))
                {
                    // @name looks up a shape by name and returns the container holding it,
                    // ignoring pageIndex.
                    EscherReader Result = dg.seriesInfo.GetByName(objPath.Substring(1));
                    if (Result == null) ErrorHandler.ThrowException(XlsErr.ErrInvalidPath, error);
                    return Result.GetParentContainer();
                }
                else if (objPath.StartsWith("|", StringComparison.InvariantCulture))
                {
                    // |id does the same lookup by id.
                    EscherReader Result = dg.seriesInfo.GetById(objPath.Substring(1));
                    if (Result == null) ErrorHandler.ThrowException(XlsErr.ErrInvalidPath, error);
                    return Result.GetParentContainer();
                }
            }

            // With no prefix, or after a page prefix, the page index must fall inside the sheet's
            // page list.
            if (pageIndex < 0 || pageIndex >= dg.axisInfo.Count) ErrorHandler.ThrowException(XlsErr.ErrInvalidPath, error);
            ShapeContainer sheetRoot = dg.axisInfo.GetItem(pageIndex).GetTopContainer() as ShapeContainer;
            // A page whose top record is not a ShapeContainer gives null rather than an error.
            if (sheetRoot == null) return null;

            // A null or empty remaining path returns this page's root container itself.
            return sheetRoot.ResolvePath(objPath) as ShapeContainer;
        }

        private static void ParsePageIndex(ref int pageIndex, ref string objPath)
        {
            objPath = objPath.Substring(1);
            int i = objPath.IndexOf("\\");
            if (i >= 0)
            {
                string index = objPath.Substring(0, i);
                // Text that does not parse becomes -1, then -2 after the shift below, which the
                // caller rejects as out of range.
                if (!RuntimeCompat.TryParseInt(index, out pageIndex))
                    pageIndex = -1;
                // Converts the 1-based number to a 0-based index, so page 0 becomes -1 and is
                // rejected.
                pageIndex = pageIndex - 1;
                objPath = objPath.Substring(i + 1);
            }
            else
            {
                if (!RuntimeCompat.TryParseInt(objPath, out pageIndex))
                    pageIndex = -1;
                pageIndex = pageIndex - 1;
                // With no further backslash, the whole text is the page number, and the remaining
                // path to the page root is empty.
                objPath = null;
            }
        }


        internal EscherRecord ResolvePath(string objPath)
        {
            return ResolvePath(objPath, objPath);
        }

        private EscherRecord ResolvePath(string objPath, string fullObjPath)
        {
            // A null or empty remainder means this container is the target, which ends the
            // recursion.
            if (objPath == null || objPath.Length == 0) return this;

            int index = objPath.IndexOf("\\");
            string txtIndex = objPath;
            string restPath = null;
            if (index >= 0)
            {
                txtIndex = objPath.Substring(0, index);
                restPath = objPath.Substring(index + 1);
            }

            int idx;
            // Each segment is a 0-based child index. For example, 2\1 takes child 2 and then that
            // child's child 1.
            if (!RuntimeCompat.TryParseInt(txtIndex, out idx)) idx = -1;

            if (idx < 0 || idx >= GetChildren().Count) ErrorHandler.ThrowException(XlsErr.ErrInvalidPath, fullObjPath);

            ShapeContainer Result = GetChildren()[idx] as ShapeContainer;
            // Every step, intermediate ones included, must land on a ShapeContainer, and the full
            // path is reported when one does not.
            if (Result == null) ErrorHandler.ThrowException(XlsErr.ErrInvalidPath, fullObjPath);

            return Result.ResolvePath(restPath, fullObjPath);
        }
    }
}
