/*
 * Stores a cell anchor for a drawing object: first and last row and column, each with an offset
 * inside its cell, plus two flag bits that choose how the object reacts to sheet edits. ReadRecord
 * parses the 18-byte payload, and GetPayload writes it back after pulling ends beyond row 65535 or
 * column 255 onto the grid. For anchors that keep their size or place, ReadData turns cells into
 * positions in absoluteBounds using the context's widths and heights. WriteData turns those
 * positions back into cells after layout changes, and ApplyRange and CloneRecord call it after
 * shifting. When chartCoords is set, the numbers are absolute and most methods return early.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
    /// <summary>
    /// Support for object anchors.
    /// </summary>
    internal class ClientAnchorRecord2:AnchoredObject
	{
        #region Structures

        /// <summary>
        /// The low two bits give the anchor type that get_AnchorType reads. The whole value is
        /// written as the first 16-bit field.
        /// </summary>
        private int anchorFlags;
        private int lastRow;
        private int lastCol;
        /// <summary>
        /// Column offsets run from 0 to 1024 and row offsets from 0 to 255, the bounds that
        /// ReadRecord and the Find methods enforce.
        /// </summary>
        private int colOffset1;
        private int rowOffset1;
        private int colOffset2;
        private int rowOffset2;
        /// <summary>
        /// Set from isFirstRecord in ReadRecord or from a client anchor. When true, the row and
        /// column fields hold absolute coordinates rather than cells.
        /// </summary>
        private bool chartCoords;
        private Support.FormulaKind sizeMode;
        /// <summary>
        /// Filled by ReadData only for the two types that keep a size. WriteData reads it for those
        /// types, so ReadData must have run first.
        /// </summary>
        private Support.AnchorBounds absoluteBounds;

        #endregion

        #region Constructors
        internal ClientAnchorRecord2(RecordHeader2 id, DrawingParts parser, WorksheetParts xf, ShapeContainer parent)
            : base(id, parser, xf, parent)
        {
            // New anchors default to AbsoluteXY; FromClientAnchor replaces this with the anchor's
            // own mode.
            sizeMode = Support.FormulaKind.AbsoluteXY;
        }


        /// <summary>
        /// Loads the fields without a workbook, marks the payload complete, then runs ReadData so
        /// absoluteBounds reflects the workbook's sizes. A null workbook leaves the bounds unset.
        /// </summary>
        internal static ClientAnchorRecord2 FromClientAnchor(TClientAnchor anchor, RecordHeader2 id, DrawingParts parser, WorksheetParts xf, ShapeContainer parent, ChartBuildContext workbook)
        {
            ClientAnchorRecord2 shapeAnchor = new ClientAnchorRecord2(id, parser, xf, parent);
            shapeAnchor.LoadFromClientAnchor(anchor, null);
            shapeAnchor.sizeMode = anchor.sizeMode;
            shapeAnchor.DataPosition = shapeAnchor.DataSize;
            shapeAnchor.ReadData(workbook);
            return shapeAnchor;
        }

		#endregion

        #region Overrides
        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            // The parent must be a RowShapeContainer; the copy becomes its row record.
            ClientAnchorRecord2 result = (ClientAnchorRecord2)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            result.RegisterAnchored();
            ((RowShapeContainer)result.ParentContainer).RowRecord = result;
            // Cell anchors shift by the copy offset, so rowOfs 5 moves rows 2..4 to 7..9. Absolute
            // anchors keep their numbers.
            if (!chartCoords)
            {
                result.FirstRow += rowOfs;
                result.FirstCol += colOfs;
                result.lastRow += rowOfs;
                result.lastCol += colOfs;
            }
            // The copy gets its own clone of the bounds for WriteData below to use.
            if (absoluteBounds != null)
            {
                result.absoluteBounds = (Support.AnchorBounds)absoluteBounds.Clone();
            }
            // Recomputes the copy's cells and offsets from the bounds, with links.SecondLink as
            // context. Nothing happens when that context is null or the anchor is absolute.
            result.WriteData(links.SecondLink);

            return result;
        }


        /// <summary>
        /// Writes the flags, then col1, dx1, row1, dy1, col2, dx2, row2, dy2 as nine 16-bit values.
        /// Clamping works on local copies, so the fields themselves never change here.
        /// </summary>
        internal override byte[] GetPayload(ChartBuildContext aContext)
        {
            byte[] bytes = new byte[18];

            ByteBufferHelper.WriteUInt16(bytes, 0, anchorFlags);

            int row1 = FirstRow;
            int row2 = lastRow;
            int col1 = FirstCol;
            int col2 = lastCol;
            int dx1 = colOffset1;
            int dy1 = rowOffset1;
            int dx2 = colOffset2;
            int dy2 = rowOffset2;

            if (chartCoords)
            {
                // Absolute coordinates are only clamped by IndexLimits.ClampXfCount and are not
                // checked against the grid.
                IndexLimits.ClampXfCount(ref row1);
                IndexLimits.ClampXfCount(ref col1);
                IndexLimits.ClampXfCount(ref row2);
                IndexLimits.ClampXfCount(ref col2);
            }
            else
            {
                IndexLimits.CheckRowIndex(row1);

                int col1plus = col1;
                // A start column of 256 passes the check as 255, while the value written stays
                // 256.
                if (col1plus == 256) col1plus--;
                IndexLimits.CheckColIndex(col1plus);

                // Ends past the grid are pulled back first, so CheckRowIndex and CheckColIndex see
                // the clamped end.
                FitInBiff8Range(aContext, ref row1, ref row2, ref col1, ref col2, ref dx1, ref dy1, ref dx2, ref dy2);

                IndexLimits.CheckRowIndex(row2);
                IndexLimits.CheckColIndex(col2);
            }
            ByteBufferHelper.WriteUInt16(bytes, 2, col1);
            ByteBufferHelper.WriteUInt16(bytes, 4, dx1);
            ByteBufferHelper.WriteUInt16(bytes, 6, row1);
            ByteBufferHelper.WriteUInt16(bytes, 8, dy1);
            ByteBufferHelper.WriteUInt16(bytes, 10, col2);
            ByteBufferHelper.WriteUInt16(bytes, 12, dx2);
            ByteBufferHelper.WriteUInt16(bytes, 14, row2);
            ByteBufferHelper.WriteUInt16(bytes, 16, dy2);

            return bytes;
        }

        /// <summary>
        /// When the last row is past 65535, the object is pinned to the bottom edge. With a
        /// workbook, h1 - h2 (minus the distance from the start to the end) is walked upward from
        /// row 65536 by FindRowAndDy to give a new row1 and dy1. row2 then becomes 65535 with dy2
        /// 255. Columns work the same way against column 256, with dx2 set to 1024. Without a
        /// workbook, only the end is clamped.
        /// </summary>
        private void FitInBiff8Range(ChartBuildContext workbook, ref int row1, ref int row2, ref int col1, ref int col2, ref int dx1, ref int dy1, ref int dx2, ref int dy2)
        {
            if (row2 > 65535)
            {
                if (workbook != null)
                {
                    long h1 = 0;
                    long h2 = 0;
                    GetRowPosition(workbook, FirstRow, FirstRow, rowOffset1, out h1);
                    GetRowPosition(workbook, FirstRow, lastRow, rowOffset2, out h2);
                    long ignore;
                    FindRowAndDy(workbook, 65536, false, h1 - h2, out row1, out dy1, out ignore);
                }

                row2 = 65535;
                dy2 = 255;
            }

            if (col2 > 255)
            {
                if (workbook != null)
                {
                    long w1 = 0;
                    long w2 = 0;
                    GetColPosition(workbook, FirstCol, FirstCol, colOffset1, out w1);
                    GetColPosition(workbook, FirstCol, lastCol, colOffset2, out w2);
                    long ignore;
                    FindColAndDx(workbook, 256, false, w1 - w2, out col1, out dx1, out ignore);
                }

                col2 = 255;
                dx2 = 1024;
            }
        }

        /// <summary>
        /// Values 0 and 1 give MoveAndResize, 2 gives MoveAndDontResize, and 3 gives
        /// DontMoveAndDontResize.
        /// </summary>
        private TFlxAnchorType get_AnchorType()
        {
            switch (anchorFlags & 3)
            {
                case 0:
                case 1:
                    return TFlxAnchorType.MoveAndResize;
                case 3:
                    return TFlxAnchorType.DontMoveAndDontResize;
                default:
                    return TFlxAnchorType.MoveAndDontResize;

            }
        }


        /// <summary>
        /// Gets the position of a column border.
        /// </summary>
        private void GetColPosition(ChartBuildContext workbook, int from, int to, int toDx, out long p)
        {
            // Adds 1024 units per whole column from from up to to, subtracting instead when to
            // lies left of from. It then adds toDx times the width of column to. Example: from 2,
            // to 4, widths 10 and toDx 512 give 20480 + 5120 = 25600, measured from the left edge
            // of column from.
            p = 0;

            for (int i = from; i < to; i++)
            {
                p += workbook.GetColWidth(i, true) * 1024;
            }
            for (int i = from; i > to; i--)
            {
                p -= workbook.GetColWidth(i - 1, true) * 1024;
            }

            p += workbook.GetColWidth(to, true) * toDx;
        }

        /// <summary>
        /// Gets the position of a row border.
        /// </summary>
        private void GetRowPosition(ChartBuildContext workbook, int from, int to, int toDy, out long p)
        {
            // Works like GetColPosition with 255 units per row. With from 3, to 3 and toDy 100,
            // the result is row 3's height times 100, the start offset's distance below that row's
            // top.
            p = 0;

            for (int i = from; i < to; i++)
            {
                p += workbook.GetRowHeight(i, true) * 255;
            }
            for (int i = from; i > to; i--)
            {
                p -= workbook.GetRowHeight(i - 1, true) * 255;
            }
            p += workbook.GetRowHeight(to, true) * toDy;
        }

        /// <summary>
        /// Computes Col and dx from a position.
        /// </summary>
        /// <param name="workbook">A copy of the workbook</param>
        /// <param name="from">Starting Col to look at.</param>
        /// <param name="realPosition">If realPosition is true, then the left cell will be from's cell.</param>
        /// <param name="p">position.</param>
        /// <param name="col">Col for the anchor.</param>
        /// <param name="dx">dx in the anchor.</param>
        /// <param name="pointInCol">Position of the col.</param>
        private void FindColAndDx(ChartBuildContext workbook, int from, bool realPosition, long p, out int col, out int dx, out long pointInCol)
        {
            int i = from;
            long w = 0;
            long pointInCol2 = 0;
            

            // For a negative p, the walk goes left from from, subtracting widths until the total
            // reaches p or column 0. For other p, it goes right while the total stays at or below
            // p and takes the last column started. pointInCol2 ends as that column's left edge
            // relative to from. Example: from 0, widths 10 and p 25600 stop in column 2 with edge
            // 20480, so dx = round(5120 / 10) = 512.
            if (!realPosition)
            {
                if (p < 0)
                {
                    while (i > 0 && w > p)
                    {
                        w -= workbook.GetColWidth(i - 1, true) * 1024;
                        pointInCol2 = w;
                        i--;
                    }

                    col = i;
                }
                else
                {
                    while (i <= FlxConsts.Max_Columns && w <= p)
                    {
                        pointInCol2 = w;
                        w += workbook.GetColWidth(i, true) * 1024;
                        i++;
                    }

                    col = i - 1;
                }
            }
            else
            {
                // With realPosition, the column is from itself and the edge stays 0, so p is read
                // as a distance inside that column.
                col = from;
            }

            pointInCol = pointInCol2;

            // A negative column becomes column 0 with offset 0.
            if (col < 0)
            {
                col = 0;
                dx = 0;
                return;
            }

            float colw = workbook.GetColWidth(col, true);
            // A zero-width column gives offset 0 instead of dividing by a zero width. The result
            // is then held to 0..1024.
            if (workbook.GetColWidth(col, true) > 0)
            {
                dx = (int)Math.Round((p - pointInCol2) / colw);    
            }
            else
            {
                dx = 0;
            }

            if (dx > 1024) dx = 1024;
            if (dx < 0) dx = 0;

        }

        /// <summary>
        /// Computes Row and dY from a position.
        /// </summary>
        /// <param name="workbook">A copy of the workbook</param>
        /// <param name="from">Starting row to look at.</param>
        /// <param name="realPosition">If realPosition is true, then the top cell will be from's cell.</param>
        /// <param name="p">position.</param>
        /// <param name="row">Row for the anchor.</param>
        /// <param name="dy">dy in the anchor.</param>
        /// <param name="pointInRow">Position of the row.</param>
        private void FindRowAndDy(ChartBuildContext workbook, int from, bool realPosition, long p, out int row, out int dy, out long pointInRow)
        {
            int i = from;
            long h = 0;
            long pointInRow2 = 0;

            // Mirrors FindColAndDx for rows, with 255 units per row, the Max_Rows limit, and
            // offsets held to 0..255.
            if (!realPosition)
            {
                if (p < 0)
                {
                    while (i > 0 && h > p)
                    {
                        h -= workbook.GetRowHeight(i - 1, true) * 255;
                        pointInRow2 = h;
                        i--;
                    }

                    row = i;
                }
                else
                {
                    while (i <= FlxConsts.Max_Rows && h <= p)
                    {
                        pointInRow2 = h;
                        h += workbook.GetRowHeight(i, true) * 255;
                        i++;
                    }

                    row = i - 1;
                }
            }
            else
            {
                row = i;
            }

            pointInRow = pointInRow2;

            if (row < 0)
            {
                row = 0;
                dy = 0;
                return;
            }

            float rowH = workbook.GetRowHeight(row, true);
            if (workbook.GetRowHeight(row, true) > 0)
            {
                dy = (int)Math.Round((p - pointInRow2) / rowH);
            }
            else
            {
                dy = 0;
            }

            if (dy > 255) dy = 255;
            if (dy < 0) dy = 0;

        }

        /// <summary>
        /// Absolute anchors and calls without a context return at once, and MoveAndResize only runs
        /// the base step. MoveAndDontResize stores positions relative to the first cell's left and
        /// top edges. DontMoveAndDontResize stores positions measured from column 0 and row 0.
        /// </summary>
        internal override void ReadData(ChartBuildContext aContext)
        {
            if (chartCoords) return; //this is already in absolute position.
            if (aContext == null) return;
            base.ReadData(aContext);
            TFlxAnchorType anType = get_AnchorType();
            switch (anType)
            {
                case TFlxAnchorType.MoveAndDontResize:

                    long w1 = 0;
                    long w2 = 0;
                    long h1 = 0;
                    long h2 = 0;
                    GetColPosition(aContext, FirstCol, FirstCol, colOffset1, out w1);
                    GetColPosition(aContext, FirstCol, lastCol, colOffset2, out w2);
                    GetRowPosition(aContext, FirstRow, FirstRow, rowOffset1, out h1);
                    GetRowPosition(aContext, FirstRow, lastRow, rowOffset2, out h2);

                    // Left and top are the offset inside the first cell, and right and bottom are
                    // the end measured from the same edges, so right minus left is the object's
                    // width.
                    absoluteBounds = new Support.AnchorBounds(get_AnchorType(), w1, h1, w2, h2);

                    break;

                case TFlxAnchorType.DontMoveAndDontResize:

                    long w21 = 0;
                    long w22 = 0;

                    long h21 = 0;
                    long h22 = 0;

                    // w21 and h21 measure the start from the sheet origin, and w23 and h23 give
                    // the start's offset inside its cell. The end is measured from the first
                    // cell's edge, so adding w21 - w23 moves it to the origin. Example: a start at
                    // 5000 with 2000 inside the cell puts a cell-relative end of 9000 at 12000.
                    GetColPosition(aContext, 0, FirstCol, colOffset1, out w21);
                    GetRowPosition(aContext, 0, FirstRow, rowOffset1, out h21);

                    long w23, h23;
                    GetColPosition(aContext, FirstCol, FirstCol, colOffset1, out w23);
                    GetRowPosition(aContext, FirstRow, FirstRow, rowOffset1, out h23);

                    GetColPosition(aContext, FirstCol, lastCol, colOffset2, out w22);
                    w22 = w22 + w21 - w23;

                    GetRowPosition(aContext, FirstRow, lastRow, rowOffset2, out h22);
                    h22 = h22 + h21 - h23;

                    absoluteBounds = new Support.AnchorBounds(get_AnchorType(), w21, h21, w22, h22);

                    break;
            }
        }


		/// <summary>
		/// Inverse of ReadData. It needs absoluteBounds for the two types it handles and leaves
		/// MoveAndResize anchors alone.
		/// </summary>
		internal override void WriteData(ChartBuildContext aContext)
        {
            if (chartCoords) return; //this is already in absolute position.
            if (aContext == null) return;

            TFlxAnchorType anType = get_AnchorType();
            switch (anType)
            {
                case TFlxAnchorType.MoveAndDontResize:
                    // The old width and height are kept so the object is laid out again at the
                    // same size from its start cell.
                    long currentWidth = absoluteBounds.GetRight() - absoluteBounds.GetLeft();
                    long currentHeight = absoluteBounds.GetBottom() - absoluteBounds.GetTop();

                    int col1;
                    int row1;
                    long poffset;

                    // With realPosition, the start cell stays put and only its offset is rescaled.
                    // Example: left 20480 in a column now 40 wide gives round(20480 / 40) = 512.
                    // Zero-size start cells keep their old offset.
                    if (aContext.GetColWidth(FirstCol, true) != 0)
                    {
                        FindColAndDx(aContext, FirstCol, true, absoluteBounds.GetLeft(), out col1, out row1, out poffset);
                        FirstCol = col1;
                        colOffset1 = row1;
                    }

                    if (aContext.GetRowHeight(FirstRow, true) != 0)
                    {
                        FindRowAndDy(aContext, FirstRow, true, absoluteBounds.GetTop(), out col1, out row1, out poffset);
                        FirstRow = col1;
                        rowOffset1 = row1;
                    }

                    long ws, hs;

                    // ws and hs are the new offsets inside the start cell, so adding the kept size
                    // and walking from the start cell finds the end cell.
                    GetColPosition(aContext, FirstCol, FirstCol, colOffset1, out ws);
                    GetRowPosition(aContext, FirstRow, FirstRow, rowOffset1, out hs);

                    FindColAndDx(aContext, FirstCol, false, currentWidth + ws, out col1, out row1, out poffset);
                    lastCol = col1;
                    colOffset2 = row1;

                    FindRowAndDy(aContext, FirstRow, false, currentHeight + hs, out col1, out row1, out poffset);
                    lastRow = col1;
                    rowOffset2 = row1;

                    // Refreshes absoluteBounds from the new cells so the next call starts from the
                    // current layout.
                    ReadData(aContext);

                    break;

                case TFlxAnchorType.DontMoveAndDontResize:
                    int cs;
                    int ds;
                    long ws2;

                    // The start is searched from column 0, and ws2 is the found column's left
                    // edge. The end is then searched from that column with the right position made
                    // relative to it. Rows follow the same pattern, and the bounds are not
                    // recomputed, so the object keeps its absolute place.
                    FindColAndDx(aContext, 0, false, absoluteBounds.GetLeft(), out cs, out ds, out ws2);

                    FirstCol = cs;
                    colOffset1 = ds;

                    long ignore;
                    FindColAndDx(aContext, cs, false, absoluteBounds.GetRight() - ws2, out cs, out ds, out ignore);

                    lastCol = cs;
                    colOffset2 = ds;

                    int rs;
                    int es;
                    long hs2;

                    FindRowAndDy(aContext, 0, false, absoluteBounds.GetTop(), out rs, out es, out hs2);

                    FirstRow = rs;
                    rowOffset1 = es;

                    FindRowAndDy(aContext, rs, false, absoluteBounds.GetBottom() - hs2, out rs, out es, out ignore);

                    lastRow = rs;
                    rowOffset2 = es;
                    break;
            }
        }


        /// <summary>
        /// Positions are measured from the left edge of column col + 1 and the top of row row.
        /// Absolute anchors return their raw numbers as first column, first row, last column, last
        /// row.
        /// </summary>
        internal Support.AnchorBounds GetAnchorBounds(ChartBuildContext workbook, int row, int col)
        {
            if (chartCoords) return new Support.AnchorBounds(get_AnchorType(), FirstCol, FirstRow, lastCol, lastRow); //this is already in absolute position.

            long w1 = 0;
            long h1 = 0;

            long w2 = 0;
            long h2 = 0;


            GetColPosition(workbook, col + 1, FirstCol, colOffset1, out w1);
            GetRowPosition(workbook, row, FirstRow, rowOffset1, out h1);

            GetColPosition(workbook, col + 1, lastCol, colOffset2, out w2);
            GetRowPosition(workbook, row, lastRow, rowOffset2, out h2);

            return new Support.AnchorBounds(get_AnchorType(), w1, h1, w2, h2);
        }

        /// <summary>
        /// Reverses GetAnchorBounds with the same origins, searching each corner from column col +
        /// 1 or row row.
        /// </summary>
        internal void SetAnchorBounds(Support.AnchorBounds b, ChartBuildContext workbook, int row, int col)
        {
            if (chartCoords) return;

            int newCol;
            int newRow;
            long dl;

            FindColAndDx(workbook, col + 1, false, b.GetLeft(), out newCol, out newRow, out dl);
            FirstCol = newCol;
            colOffset1 = newRow;

            FindRowAndDy(workbook, row, false, b.GetTop(), out newCol, out newRow, out dl);
            FirstRow = newCol;
            rowOffset1 = newRow;

            FindColAndDx(workbook, col + 1, false, b.GetRight(), out newCol, out newRow, out dl);
            lastCol = newCol;
            colOffset2 = newRow;

            FindRowAndDy(workbook, row, false, b.GetBottom(), out newCol, out newRow, out dl);
            lastRow = newCol;
            rowOffset2 = newRow;
        }

        internal TClientAnchor ToClientAnchor()
        {
            // The whole flags value is cast to the anchor type, and the size mode is copied
            // across.
            TClientAnchor result = new TClientAnchor(chartCoords, (TFlxAnchorType)anchorFlags, FirstRow, rowOffset1, FirstCol, colOffset1, lastRow, rowOffset2, lastCol, colOffset2);
            result.sizeMode = sizeMode;
            return result;
        }

        /// <summary>
        /// Copies each coordinate. With a workbook, ReadData follows so absoluteBounds matches the
        /// new cells.
        /// </summary>
        internal void LoadFromClientAnchor(TClientAnchor anchor, ChartBuildContext workbook)
        {
            anchorFlags = (int)anchor.AnchorType;
            FirstRow = anchor.Row1;
            rowOffset1 = anchor.Dy1;
            lastRow = anchor.Row2;
            rowOffset2 = anchor.Dy2;

            FirstCol = anchor.Col1;
            colOffset1 = anchor.Dx1;
            lastCol = anchor.Col2;
            colOffset2 = anchor.Dx2;

            chartCoords = anchor.ChartCoords;
            if (workbook != null) ReadData(workbook);

        }

		internal override void ApplyRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links, bool forced)
        {
            // Absolute anchors return before anything else, and so do anchors whose last row lies
            // above the range or whose last column lies left of it. After the base step, only the
            // record whose links.FirstIndex equals links.ObjectId adjusts its cells. Forced calls
            // treat every anchor as type 2.
            if (chartCoords) return; //Absolute anchors do not move.
            if (lastRow < range.Top || lastCol < range.Left) return;
            base.ApplyRange(range, rowCount, colCount, links, forced);

            if (links.FirstIndex != links.ObjectId) return;

            int anchorType = anchorFlags;
            if (forced) anchorType = 2;
            int anType = anchorType & 3;
            switch (anType)
            {
                default:
                    return;

                // Each corner shifts on its own by rowCount or colCount times the range's row or
                // column count, so the object stretches or shrinks. Example: Top 5, RowCount 3 and
                // rowCount 1 give a first row of 10 a new value nrow1 = 13 for ClampOffset. A
                // corner whose new value falls before the range start gets offset 0.
                case 0: //MoveAndResize
                    if (FirstRow >= range.Top && FirstCol >= range.Left && FirstCol <= range.Right)
                    {
                        int nrow1 = FirstRow + rowCount * range.RowCount;
                        FirstRow = ByteBufferHelper.ClampOffset(FirstRow, nrow1 - FirstRow, FlxConsts.Max_Rows, range.Top);
                        if (nrow1 < range.Top) rowOffset1 = 0;
                    }

                    if (FirstCol >= range.Left && FirstCol <= range.Right)
                    {
                        int nrow2 = lastRow + rowCount * range.RowCount;
                        lastRow = ByteBufferHelper.ClampOffset(lastRow, nrow2 - lastRow, FlxConsts.Max_Rows, range.Top);
                        if (nrow2 < range.Top) rowOffset2 = 0;
                    }

                    if (FirstCol >= range.Left && FirstRow >= range.Top && FirstRow <= range.Bottom)
                    {
                        int ncol1 = FirstCol + colCount * range.ColCount;
                        FirstCol = ByteBufferHelper.ClampOffset(FirstCol, ncol1 - FirstCol, FlxConsts.Max_Columns, range.Left);
                        if (ncol1 < range.Left) colOffset1 = 0;
                    }

                    if (FirstRow >= range.Top && FirstRow <= range.Bottom)
                    {
                        int ncol2 = lastCol + colCount * range.ColCount;
                        lastCol = ByteBufferHelper.ClampOffset(lastCol, ncol2 - lastCol, FlxConsts.Max_Columns, range.Left);
                        if (ncol2 < range.Left) colOffset2 = 0;
                    }

                    break;

                case 1:
                case 2:  //MoveAndDontResize
                    {
                        int o;
                        if (FirstRow >= range.Top && FirstCol >= range.Left && FirstCol <= range.Right || forced)
                        {
                            o = FirstRow; 
                            FirstRow = ByteBufferHelper.ClampOffset(FirstRow, rowCount * range.RowCount, FlxConsts.Max_Rows, range.Top);
                            lastRow = ByteBufferHelper.ClampOffset(lastRow, FirstRow - o, FlxConsts.Max_Rows, FirstRow);
                        }

                        int q;
                        if (FirstCol >= range.Left && FirstRow >= range.Top && FirstRow <= range.Bottom || forced)
                        {
                            q = FirstCol;
                            FirstCol = ByteBufferHelper.ClampOffset(FirstCol, colCount * range.ColCount, FlxConsts.Max_Columns, range.Left);
                            lastCol = ByteBufferHelper.ClampOffset(lastCol, FirstCol - q, FlxConsts.Max_Columns, FirstCol);
                        }

                        // Recomputing offsets is skipped in three cases: the edit spans whole rows
                        // or columns and the object lies inside or after the range; a row edit on
                        // a partial range leaves the object to the right; or a column-only edit
                        // leaves it below. Every other case re-derives offsets from
                        // absoluteBounds.
                        bool hasRows = rowCount != 0;
                        bool fullRows = range.Left <= 0 && range.Right >= FlxConsts.Max_Columns || range.Top <= 0 && range.Bottom >= FlxConsts.Max_Rows;
                        bool isinSplit = FirstRow >= range.Top && lastRow <= range.Bottom && FirstCol >= range.Left && lastCol <= range.Right;

                        bool inRowsAfterSplit = FirstRow > range.Bottom && lastRow < FlxConsts.Max_Rows;
                        bool inColsAfterSplit = FirstCol > range.Right && lastCol < FlxConsts.Max_Columns;

                        if (fullRows && (isinSplit || inColsAfterSplit || inRowsAfterSplit)
                            || !fullRows && hasRows && inColsAfterSplit)
                        {
                            return; //Not affected.
                        }

                        if (!hasRows && inRowsAfterSplit) 
                        {
                            return; //Not affected.
                        }

                        WriteData(links.SecondLink); //re-compute the dxs and dys.
                    }
                    break;

                // Type 3 keeps its absolute place, so cells and offsets are simply recomputed from
                // the stored bounds.
                case 3:
                    WriteData(links.SecondLink);
                    break;
            }
        }
        
        

        /// <summary>
        /// For the two moving anchor types, shifts all four corners by rows and cols, on the
        /// primary link only. Offsets and bounds are left unchanged.
        /// </summary>
        internal void AdjustForRowColInsert(int rows, int cols, ObjectLinkInfo err)
        {
            if (chartCoords) return; //this is already in absolute position.
            if (err.FirstIndex != err.ObjectId) return;

            TFlxAnchorType anType = get_AnchorType();
            switch (anType)
            {
                case TFlxAnchorType.MoveAndResize:
                case TFlxAnchorType.MoveAndDontResize:
                    FirstRow = ByteBufferHelper.ClampOffset(FirstRow, rows, FlxConsts.Max_Rows, 0);
                    lastRow = ByteBufferHelper.ClampOffset(lastRow, rows, FlxConsts.Max_Rows, 0);

                    FirstCol = ByteBufferHelper.ClampOffset(FirstCol, cols, FlxConsts.Max_Columns, 0);
                    lastCol = ByteBufferHelper.ClampOffset(lastCol, cols, FlxConsts.Max_Columns, 0);
                    break;
            }
        }

		/// <summary>
		/// Returns -1 for any record that is not a ClientAnchorRecord2. Otherwise the base order
		/// decides first, then the flags, the four cells, the four offsets, and chartCoords.
		/// sizeMode and absoluteBounds take no part.
		/// </summary>
		internal override int CompareTo(EscherRecord record)
		{
			ClientAnchorRecord2 other = record as ClientAnchorRecord2;
			if (other == null)
			{
				return -1;
			}

            int result = base.CompareTo(record);
            if (result != 0) return result;

            result = anchorFlags.CompareTo(other.anchorFlags);
            if (result != 0) return result;

            result = FirstRow.CompareTo(other.FirstRow);
            if (result != 0) return result;

            result = FirstCol.CompareTo(other.FirstCol);
            if (result != 0) return result;

            result = lastRow.CompareTo(other.lastRow);
            if (result != 0) return result;

            result = lastCol.CompareTo(other.lastCol);
            if (result != 0) return result;

            result = colOffset1.CompareTo(other.colOffset1);
            if (result != 0) return result;

            result = rowOffset1.CompareTo(other.rowOffset1);
            if (result != 0) return result;

            result = colOffset2.CompareTo(other.colOffset2);
            if (result != 0) return result;

            result = rowOffset2.CompareTo(other.rowOffset2);
            if (result != 0) return result;

            result = chartCoords.CompareTo(other.chartCoords);
            if (result != 0) return result;

            return 0;
		}

		internal override void ReadRecord(ref BiffRecord2 mem, ref int pos, bool copy, bool isFirstRecord)
        {
            // An empty record reads nothing. Otherwise, at most the bytes left in both the source
            // and this record are copied. Fields are read in the order GetPayload writes them,
            // each held to its bound (65535 for cells, 1024 for column offsets, 255 for row
            // offsets) and given restoreCount.
            if (DataSize == 0) return;

            int restoreCount = mem.DataLength() - pos;
            if (restoreCount <= 0) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher); //avoid infinite loop in case of bad format;
            if (DataSize - DataPosition < restoreCount) restoreCount = DataSize - DataPosition;
            if (DataPosition + restoreCount > DataSize) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher); 

            byte[] bytes = new byte[restoreCount];
            ByteBufferHelper.CopyRecordChain(ref mem, ref pos, bytes, 0, restoreCount);


            ReadBoundedInt16(ref anchorFlags, bytes, 0, 65535, restoreCount);
            ReadBoundedInt16(ref FirstCol, bytes, 2, 65535, restoreCount);
            ReadBoundedInt16(ref colOffset1, bytes, 4, 1024, restoreCount);

            ReadBoundedInt16(ref FirstRow, bytes, 6, 65535, restoreCount);
            ReadBoundedInt16(ref rowOffset1, bytes, 8, 255, restoreCount);

            ReadBoundedInt16(ref lastCol, bytes, 10, 65535, restoreCount);
            ReadBoundedInt16(ref colOffset2, bytes, 12, 1024, restoreCount);

            ReadBoundedInt16(ref lastRow, bytes, 14, 65535, restoreCount);
            ReadBoundedInt16(ref rowOffset2, bytes, 16, 255, restoreCount);

            // An anchor read as the first record is taken as absolute coordinates.
            this.chartCoords = isFirstRecord;

            DataPosition += restoreCount;
        }

        internal override bool CanAutofitInRange(bool useInVmlDrawing, int topRow, int bottomRow, int leftCol, int rightCol, out bool visibleInRange)
        {
            // Absolute anchors report visible but never autofit. Otherwise, visible means lying
            // wholly inside the range. Comments in VML drawings never autofit, and only types 0
            // and 2, plus 3 in VML, return that visibility.
            if (chartCoords)
            {
                visibleInRange = true;
                return false;
            }

            visibleInRange = this.FirstRow >= topRow && this.lastRow <= bottomRow && this.FirstCol >= leftCol && this.lastCol <= rightCol;

            if (useInVmlDrawing)
            {
                ObjectRecord2 txtObj = GetContainer().GetChild<ObjectRecord2>();
                if (txtObj != null)
                {
                    DrawingObjectInfo obj = txtObj.ObjectData as DrawingObjectInfo;
                    if (obj != null)
                    {
                        if (obj.GetObjectType() == TObjectType.Comment) return false;
                    }
                }
            }

            int anType = anchorFlags & 3;
            if (anType != 0 && anType != 2 && (!useInVmlDrawing || anType != 3))
            {
                return false;
            }


            return visibleInRange;
        }

        internal override bool TryContainsCell(int topRow, int bottomRow, int leftCol, int rightCol)
        {
            // Only anchors lying wholly inside the range count, excluding absolute anchors and
            // DontMoveAndDontResize.
            if (chartCoords) return false;
            return this.get_AnchorType() != TFlxAnchorType.DontMoveAndDontResize
                && FirstRow >= topRow && lastRow <= bottomRow && FirstCol >= leftCol && lastCol <= rightCol;
        }

        #endregion
    }
}
