using System;
using System.Text;
namespace FlexCel.Core
{
    #region Client Anchor
    /// <summary>
    /// <b>Client Anchor</b> defines where a client object is placed in a row or column range.
    /// </summary>
    public class TClientAnchor: ICloneable  
    {
        #region Tokens
        /// <summary>
        /// Dx values are fractions of a column width in 1/1024 steps, and Dy values are fractions
        /// of a row height in 1/255 steps. CalcAnchor writes into these fields through out
        /// parameters, which skips the clamping setters.
        /// </summary>
        private bool fChartCoords;
        private TFlxAnchorType fAnchorType;
        internal Support.FormulaKind sizeMode;
        private int fCol1;
        private int fDx1;
        private int fRow1;
        private int fDy1;
        private int fCol2;
        private int fDx2;
        private int fRow2;
        private int fDy2;
        private TChildAnchor fChildAnchor;
        #endregion

        #region Properties
        /// <summary>
        /// true if the coords are in chart coordinates. False for Excel coordinates. Default is false. 
        /// </summary>
        public bool ChartCoords{get{return fChartCoords;}set{fChartCoords = value;}}

        /// <summary>
        /// How the client object behaves when inserting new Rows or Columns.
        /// </summary>
        public TFlxAnchorType AnchorType{get{return fAnchorType;}set{fAnchorType = value;}}
        
        /// <summary>
        /// Column where the anchor starts.<br/>
        /// When setting Col1 Col2 will not be changed.
        /// </summary>
        public int Col1{get{return fCol1;} set{fCol1 = value;}}

        /// <summary>
        /// Offset inside Col1, as a value from 0 to 1024.
        /// </summary>
        public int Dx1 
        {
            get
            {
                // The getter clamps too, because a field written through CalcAnchor never passes
                // through the setter.
                if (fDx1 < 0) return 0;
                if (fDx1 > 1024) return 1024;
                return fDx1;
            }
            // Out-of-range input is clamped, not rejected. For example, 1500 is stored as 1024 and
            // -3 is stored as 0.
            set{fDx1 = value < 0 ? 0 : (value > 1024 ? 1024 :value);}
        }
        
        /// <summary>
        /// Row where the anchor starts.<br/>
        /// When setting Row1 Row2 will not be changed.
        /// </summary>
        public int Row1 
        {
            get{return fRow1;} 
            set{fRow1 = value;}
        }

        /// <summary>
        /// Offset inside Row1, as a value from 0 to 255.
        /// </summary>
        public int Dy1 
        {
            get
            {
                if (fDy1 < 0) return 0;
                if (fDy1 > 255) return 255;
                return fDy1;
            }
            
            // Row offsets use a 0..255 scale, so 300 is stored as 255.
            set{fDy1 = value < 0 ? 0 : (value > 255 ? 255 :value);}
        }
        
        /// <summary>
        /// Column where the anchor ends.<br/>
        /// When setting Col2 Dx2 will not be changed.
        /// </summary>
        public int Col2 
        {
            get{return fCol2;} 
            set{fCol2 = value;}
        }

        /// <summary>
        /// Offset inside Col2, as a value from 0 to 1024.
        /// </summary>
        public int Dx2 
        {
            get
            {
                if (fDx2 < 0) return 0;
                if (fDx2 > 1024) return 1024;
                return fDx2;
            }
            set{fDx2 = value < 0 ? 0 : (value > 1024 ? 1024 :value);}
        }
        
        /// <summary>
        /// Row where the anchor ends.<br/>When setting Row2 Dy2 
        /// will not be changed.
        /// </summary>
        public int Row2 
        {
            get{return fRow2;} 
            set{fRow2 = value;}
        }

        /// <summary>
        /// Offset inside Row2, as a value from 0 to 255.
        /// </summary>
        public int Dy2 
        {
            get
            {
                if (fDy2 < 0) return 0;
                if (fDy2 > 255) return 255;
                return fDy2;
            }   
            set{fDy2 = value < 0 ? 0 : (value > 255 ? 255 :value);}
        }

        /// <summary>
        /// Defines a virtual "child anchor", that represents the anchor of the object we will be using.<br/>
        /// It can be null if is not defined for the picture or object.
        /// </summary>
        public TChildAnchor ChildAnchor{get{return fChildAnchor;} set{fChildAnchor = value;}}
        #endregion

        /// <summary>
        /// Creates a new Client Anchor with Excel values
        /// </summary>
        public TClientAnchor()
        { 
            // Every other constructor chains to this one, so sizeMode always starts as Object2007.
            sizeMode = Support.FormulaKind.Object2007;
        }

        /// <summary>
        /// Creates a new Client Anchor with Excel values
        /// </summary>
        public TClientAnchor(TFlxAnchorType aAnchorType, int aRow1, int aDy1, int aCol1, int aDx1, int aRow2, int aDy2, int aCol2, int aDx2):
            this(false, aAnchorType, aRow1, aDy1, aCol1, aDx1, aRow2, aDy2, aCol2, aDx2)
        { 
        }

        /// <summary>
        /// Creates a new Client Anchor
        /// </summary>
        public TClientAnchor(bool aChartCoords, TFlxAnchorType aAnchorType, int aRow1, int aDy1, int aCol1, int aDx1, int aRow2, int aDy2, int aCol2, int aDx2):
            this()
        {
            // Bounds are checked only for Excel coordinates. Index 0 and one past Max_Rows or
            // Max_Columns are accepted.
            if (!aChartCoords)
            {
                if (!(aRow1 >= 0 && aRow1 <= FlxConsts.Max_Rows + 1)) throw new ArgumentOutOfRangeException(FlxMessages.GetString(FlxErr.Err_Row, aRow1));
                if (!(aRow2 >= 0 && aRow2 <= FlxConsts.Max_Rows + 1)) throw new ArgumentOutOfRangeException(FlxMessages.GetString(FlxErr.Err_Row, aRow2));
                if (!(aCol1 >= 0 && aCol1 <= FlxConsts.Max_Columns + 1)) throw new ArgumentOutOfRangeException(FlxMessages.GetString(FlxErr.Err_Col, aCol1));
                if (!(aCol2 >= 0 && aCol2 <= FlxConsts.Max_Columns + 1)) throw new ArgumentOutOfRangeException(FlxMessages.GetString(FlxErr.Err_Col, aCol2));
            }
            // Assigning through the properties clamps the offsets. Rows and columns are stored as
            // given.
            fChartCoords = aChartCoords;
            AnchorType = aAnchorType;
            Col1 = aCol1;
            Dx1 = aDx1;
            Row1 = aRow1;
            Dy1 = aDy1;
            Col2 = aCol2;
            Dx2 = aDx2;
            Row2 = aRow2;
            Dy2 = aDy2;
        }


        /// <summary>
        /// Rows outside 1..Max_Rows+1, and rows the workbook reports as empty, use the default
        /// height. The result is divided by RowMult.
        /// </summary>
        private static double GetRowHeight(IRowColSize Workbook, int aRow)
        {
            if (aRow > 0 && aRow <= FlxConsts.Max_Rows + 1 && !Workbook.IsEmptyRow(aRow))
            {
                return Workbook.GetRowHeight(aRow, true) / FlxConsts.RowMult;
            }
            else
            {
                return Workbook.DefaultRowHeight / FlxConsts.RowMult;
            }
        }

        /// <summary>
        /// This matches GetRowHeight but does not divide by RowMult, so it returns the workbook's
        /// raw units.
        /// </summary>
        private static double GetRowHeightInTwips(IRowColSize Workbook, int aRow)
        {
            if (aRow > 0 && aRow <= FlxConsts.Max_Rows + 1 && !Workbook.IsEmptyRow(aRow))
            {
                return Workbook.GetRowHeight(aRow, true);
            }
            else
            {
                return Workbook.DefaultRowHeight;
            }
        }

        /// <summary>
        /// Unlike rows, there is no empty-column check. Only indexes outside 1..Max_Columns+1 fall
        /// back to the default width.
        /// </summary>
        private static double GetColWidth(IRowColSize Workbook, int aCol)
        {
            if (aCol > 0 && aCol <= FlxConsts.Max_Columns + 1)
            {
                return Workbook.GetColWidth(aCol, true) / ExcelMetrics.ColMult(Workbook);
            }
            else
            {
                return Workbook.DefaultColWidth / ExcelMetrics.ColMult(Workbook);
            }
        }

        private static double GetRowHeightInPoints(IRowColSize Workbook, int aRow)
        {
            // Dividing by pointMult equals multiplying by 72 / (100 * RowMultDisplay).
            double pointMult = ExcelMetrics.RowMultDisplay(Workbook) * 100f/72f;
            if (aRow > 0 && aRow <= FlxConsts.Max_Rows + 1 && !Workbook.IsEmptyRow(aRow))
            {
                return Workbook.GetRowHeight(aRow, true) / pointMult;
            }
            else
            {
                return Workbook.DefaultRowHeight / pointMult;
            }
        }

        private static double GetColWidthInPoints(IRowColSize Workbook, int aCol)
        {
            double pointMult = ExcelMetrics.ColMultDisplay(Workbook) * 100f/72f;
            if (aCol > 0 && aCol <= FlxConsts.Max_Columns + 1)
            {
                return Workbook.GetColWidth(aCol, true) / pointMult;
            }
            else
            {
                return Workbook.DefaultColWidth / pointMult;
            }
        }
        
        /// <summary>
        /// Creates a new Client Anchor.
        /// </summary>
        /// <param name="aAnchorType">How the object behaves when inserting rows or columns.</param>
        /// <param name="aRow1">Row of the anchor (top left corner).</param>
        /// <param name="aPixDy1">Dy of the anchor, in pixels.</param>
        /// <param name="aCol1">Column of the anchor (top left corner).</param>
        /// <param name="aPixDx1">Dx of the anchor, in pixels.</param>
        /// <param name="height">Height of the anchor, in pixels.</param>
        /// <param name="width">Width of the anchor, in pixels.</param>
        /// <param name="Workbook">Workbook used to compute the size.</param>
        public TClientAnchor(TFlxAnchorType aAnchorType, int aRow1, int aPixDy1, int aCol1, int aPixDx1, int height, int width, IRowColSize Workbook):
            this()
        {
            AnchorType = aAnchorType;
            // Every step below reads row heights and column widths, so a workbook is required.
            if (Workbook == null) FlxMessages.ThrowException(FlxErr.ErrNotConnected);
            double realDx1, realDy1;
            // With connected set to true, an offset larger than its cell rolls into the following
            // rows or columns. realDx1 and realDy1 receive the remaining offset in
            // GetColWidth/GetRowHeight units.
            CalcAnchor(aRow1, aPixDy1, aCol1, aPixDx1, Workbook, out realDx1, out realDy1, out fRow1, out fCol1, out fDy1, out fDx1, true);
         
            //Find Row2
            int actRow = Row1;
            // The running total starts with the part of Row1 below the top offset. Whole rows are
            // added until the rounded total reaches the requested height. The bound stops the walk
            // at Max_Rows+3 when rows have zero height.
            double rHeight = GetRowHeight(Workbook, Row1) - realDy1;
            while((int)Math.Round(rHeight) < height && actRow <= FlxConsts.Max_Rows + 2)
            {
                actRow++;
                rHeight += GetRowHeight(Workbook, actRow);
            }
            Row2 = actRow;

            // Dy2 is the used fraction of the last row. For example, with a row height of 20 and
            // an overshoot of 5, (20-5)/20*255 = 191.25, which rounds to 191. A zero-height row
            // gives 0 instead of dividing by zero.
            double dRow = GetRowHeight(Workbook, actRow);
            if (dRow == 0) Dy2 = 0;
            else Dy2 = (int)Math.Round((GetRowHeight(Workbook, actRow) - (rHeight - height)) / dRow * 255);

            //Find Col2
            int actCol = Col1;
            // Columns follow the same walk on a 1024 scale. For example, with a width of 64 and an
            // overshoot of 16, 48/64*1024 = 768.
            double width1 = GetColWidth(Workbook, Col1) - realDx1;
            while((int)Math.Round(width1) < width && actCol <= FlxConsts.Max_Columns + 2)
            {
                actCol++;
                width1 += GetColWidth(Workbook, actCol);
            }
            Col2 = actCol;
            double dCol = GetColWidth(Workbook, actCol);
            if (dCol == 0) Dx2 = 0;
            else Dx2 = (int)Math.Round((GetColWidth(Workbook, actCol) - (width1 - width)) / dCol * 1024);

            // When the object runs past the last row, it keeps its height but is moved up. It ends
            // at Max_Rows+1, and the walk goes upward from there to find the new Row1.
            if (Row2 > FlxConsts.Max_Rows + 1)
            {
                Row1 = FlxConsts.Max_Rows + 1;
                double height1 = height;
                while (Row1 > 0 && height1 > 0)
                {
                    height1 -= GetRowHeight(Workbook, Row1);
                    Row1--;
                }
                // This undoes the last decrement. height1 is now at most 0, and its negative is
                // the part of Row1 above the object. For example, height 30 with rows of 20 gives
                // -10, so Dy1 = 255*10/20 = 127.5, which rounds to 128.
                Row1++;
                double dRow1 = GetRowHeight(Workbook, Row1);

                // If height1 is still positive, the walk reached row 0 without fitting the height,
                // so the object starts at the top of row 1.
                if ( dRow1== 0 || height1 > 0) Dy1 = 0;
                else Dy1 = (int)Math.Round(-255*height1 / dRow1);
                Row2 = FlxConsts.Max_Rows + 1;
                // The end is pinned at 254 of 255, not 255.
                Dy2 = 254;
            }


            // Columns are shifted left the same way, and the end is pinned at 1023 of 1024.
            if (Col2 > FlxConsts.Max_Columns + 1)
            {
                Col1 = FlxConsts.Max_Columns + 1;
                double width2 = width;
                while (Col1 > 0 && width2 > 0)
                {
                    width2 -= GetColWidth(Workbook, Col1);
                    Col1--;
                }
                Col1++;
                double dCol1 = GetColWidth(Workbook, Col1);

                if ( dCol1== 0 || width2 > 0) Dx1 = 0;
                else Dx1 = (int)Math.Round(-1024*width2 / dCol1);
                Col2 = FlxConsts.Max_Columns + 1;
                Dx2 = 1023;
            }

            // This keeps the start at row and column 1 or more after the shifts above.
            if (Col1 < 1) Col1 = 1;
            if (Row1 < 1) Row1 = 1;
        }

        /// <summary>
        /// Creates a new Client Anchor.
        /// </summary>
        /// <param name="aAnchorType">How the object behaves when inserting rows or columns.</param>
        /// <param name="aRow1">Row of the anchor (top left corner).</param>
        /// <param name="aPixDy1">Dy of the anchor, in pixels.</param>
        /// <param name="aCol1">Column of the anchor (top left corner).</param>
        /// <param name="aPixDx1">Dx of the anchor, in pixels.</param>
        /// <param name="aRow2">Row of the corner anchor (bottom right corner).</param>
        /// <param name="aPixDy2">Dy of the corner anchor, in pixels.</param>
        /// <param name="aCol2">Column of the corner anchor (bottom right corner).</param>
        /// <param name="aPixDx2">Dx of the corner anchor, in pixels</param>
        /// <param name="Workbook">Workbook used to compute the size.</param>
        public TClientAnchor(TFlxAnchorType aAnchorType, int aRow1, int aPixDy1, int aCol1, int aPixDx1, int aRow2, int aPixDy2, int aCol2, int aPixDx2, IRowColSize Workbook)
            :this(aAnchorType, aRow1, aPixDy1, aCol1, aPixDx1, aRow2, aPixDy2, aCol2, aPixDx2, Workbook, true)
        {}

        /// <summary>
        /// When aConnected is false, offsets are not rolled into neighbouring cells. They are only
        /// clamped to their own cell. Each corner is computed on its own, and the remaining offsets
        /// are discarded.
        /// </summary>
        internal TClientAnchor(TFlxAnchorType aAnchorType, int aRow1, int aPixDy1, int aCol1, int aPixDx1, int aRow2, int aPixDy2, int aCol2, int aPixDx2, IRowColSize Workbook, bool aConnected):
            this()
        {
            AnchorType = aAnchorType;
            if (Workbook == null) FlxMessages.ThrowException(FlxErr.ErrNotConnected);
            double realDx, realDy;
            
            CalcAnchor(aRow1, aPixDy1, aCol1, aPixDx1, Workbook, out realDx, out realDy, out fRow1, out fCol1, out fDy1, out fDx1, aConnected);
            CalcAnchor(aRow2, aPixDy2, aCol2, aPixDx2, Workbook,  out realDx, out realDy, out fRow2,out fCol2, out fDy2, out fDx2, aConnected);
            
            if (Col1 < 1) Col1 = 1;
            if (Row1 < 1) Row1 = 1;

            // Only the end corner is pinned here. Row1 and Col1 stay where they are, so an
            // oversized object is cut at the last row or column, not moved.
            if (Row2 > FlxConsts.Max_Rows + 1)
            {
                Row2 = FlxConsts.Max_Rows + 1;
                Dy2 = 254;
            }

            if (Col2 > FlxConsts.Max_Columns + 1)
            {
                Col2 = FlxConsts.Max_Columns + 1;
                Dx2 = 1023;
            }
        }

        /// <summary>
        /// This converts a pixel offset inside a cell into the 1024 or 255 fraction of that cell.
        /// For example, 16 in a column of width 64 gives 256, and 5 in a row of height 20 gives
        /// 63.75, which rounds to 64.
        /// </summary>
        private static void CalcAnchor(int aRow1, int aPixDy1, int aCol1, int aPixDx1, IRowColSize Workbook,
            out double fDx1, out double fDy1, out int Row1, out int Col1, out int PixDy1, out int PixDx1, bool aConnected)
        {
            Row1 = aRow1;
            Col1 = aCol1;
            fDx1 = aPixDx1;
            fDy1 = aPixDy1;

            if (aConnected) //When working unconnected we need to wait until the object is connected to read these values. 
            {
                AdjustAnchorCoordinates(Workbook, ref fDx1, ref fDy1, ref Row1, ref Col1);
            }
            
            // A row before 1, or a negative offset still left after adjustment, resets both the
            // row and the offset to the top of row 1.
            if (Row1 < 1 || fDy1 < 0)
            {
                Row1 = 1;
                fDy1 = 0;
            }

            if (Col1 < 1 || fDx1 < 0)
            {
                Col1 = 1;
                fDx1 = 0;
            }

            double ColWidthTwips1 = GetColWidth(Workbook, Col1);
            // An offset larger than the cell is cut to the cell size, so the result never exceeds
            // 1024 (or 255 for rows).
            if (fDx1 >  ColWidthTwips1) fDx1 = ColWidthTwips1;
            if (ColWidthTwips1 == 0) PixDx1 = 0;
            else PixDx1 = (int)Math.Round(1024*fDx1 / ColWidthTwips1);

            double RowHeightTwips1 = GetRowHeight(Workbook, Row1);
            if (fDy1 >  RowHeightTwips1) fDy1 = RowHeightTwips1;
            if (RowHeightTwips1 == 0) PixDy1 = 0;
            else PixDy1 = (int)Math.Round(255*fDy1 / RowHeightTwips1);
        }

        /// <summary>
        /// Surplus offset moves forward one cell at a time. For example, dx 100 at column 1 with
        /// 64-wide columns becomes 36 in column 2. The index bound ends the walk when trailing
        /// cells have zero size. Negative offsets move backward but stop at 1, and CalcAnchor
        /// resets anything that is still negative.
        /// </summary>
        private static void AdjustAnchorCoordinates(IRowColSize Workbook, ref double fDx1, ref double fDy1, ref int aRow1, ref int aCol1)
        {
            //this part of code handles negative dx and dy, and move to another row/col by substracting the row/col height until the dY remaining is positive.
            while (fDx1 > GetColWidth(Workbook, aCol1) && aCol1 <= FlxConsts.Max_Columns + 2 )
            {
                fDx1 -= GetColWidth(Workbook, aCol1);
                aCol1++;
            }
            while (aCol1 > 1 && fDx1 < 0)
            {
                aCol1--;
                fDx1 += GetColWidth(Workbook, aCol1);
            }
            
            while (fDy1 > GetRowHeight(Workbook, aRow1) && aRow1 <= FlxConsts.Max_Rows + 2)
            {
                fDy1 -= GetRowHeight(Workbook, aRow1);
                aRow1++;
            }
            while (aRow1 > 1 && fDy1 < 0)
            {
                aRow1--;
                fDy1 += GetRowHeight(Workbook, aRow1);
            }
        }

        /// <summary>
        /// Returns a new anchor that is incremented by one row and one column.
        /// </summary>
        /// <returns></returns>
        public TClientAnchor Inc()
        {
            // Offsets are kept, and nothing checks bounds. For example, calling Dec on an anchor
            // at row 1 gives row 0.
            TClientAnchor Result = (TClientAnchor)Clone();
            Result.Row1++;
            Result.Col1++;
            Result.Row2++;
            Result.Col2++;
            return Result;
        }

        /// <summary>
        /// Returns a new anchor that is decremented by one row and one column.
        /// </summary>
        /// <returns></returns>
        public TClientAnchor Dec()
        {
            TClientAnchor Result = (TClientAnchor)Clone();
            Result.Row1--;
            Result.Col1--;
            Result.Row2--;
            Result.Col2--;
            return Result;
        }


        internal static byte GetAnchorRecordId()
        {
            return 18;
        }

        /// <summary>
        /// Gets the height and width in coordinates for this anchor. (not for chart coordinates)
        /// </summary>
        /// <param name="top">Top coordinate of the anchor.</param>
        /// <param name="left">Left coordinate of the anchor</param>
        /// <param name="height">Height of the anchor.</param>
        /// <param name="width">Width of the anchor.</param>
        /// <param name="Workbook">Workbook used to compute the coordinates.</param>
        public void CalcImageCoords(out double top, out double left, out double height, out double width, IRowColSize Workbook)
        {
            
            top = 0;
            // The sum over rows 1..Row1-1 makes the cost grow with Row1.
            for ( int i = 1; i < Row1; i ++)
            {
                top += GetRowHeight(Workbook, i);
            }
            top += GetRowHeight(Workbook, Row1) * Dy1 / 255;

            left = 0;
            for (int i = 1; i < Col1; i ++)
            {
                left += GetColWidth(Workbook, i);
            }
            left += GetColWidth(Workbook, Col1) * Dx1 / 1024;

            width = 0;
            height = 0;
            CalcImageCoords(ref height, ref width, Workbook);
        }

        /// <summary>
        /// Gets the height and width in coordinates for this anchor. (not for chart coordinates)
        /// </summary>
        /// <param name="height">height of the anchor.</param>
        /// <param name="width">width of the anchor.</param>
        /// <param name="Workbook">Workbook used to compute the coordinates.</param>
        public void CalcImageCoords(ref double height, ref double width, IRowColSize Workbook)
        {
            // The height is the rest of Row1, plus the whole middle rows, plus the Dy2 part of
            // Row2. When both corners share a row, the part below Dy2 is subtracted instead. For
            // example, with height 20, Dy1 = 51 and Dy2 = 204, the result is 16 - 4 = 12.
            height = 0;
            for (int i = Row1 + 1; i < Row2; i++)
            {
                height += GetRowHeight(Workbook, i);
            }
            height += GetRowHeight(Workbook, Row1) * (255 - Dy1) / 255;
            if (Row2 == Row1) height -= GetRowHeight(Workbook, Row2) * (255 - Dy2) / 255;
            else height += GetRowHeight(Workbook, Row2) * Dy2 / 255;

            width = 0;
            for (int i = Col1 + 1; i < Col2; i++)
            {
                width += GetColWidth(Workbook, i);
            }
            width += GetColWidth(Workbook, Col1) * (1024 - Dx1) / 1024;
            // For a single column, the width is reduced to the span between Dx1 and Dx2 in the
            // same way as rows.
            if (Col2 == Col1) width -= GetColWidth(Workbook, Col2) * (1024 - Dx2) / 1024;
            else width += GetColWidth(Workbook, Col2) * Dx2 / 1024;
        }
        
        /// <summary>
        /// Gets the height and width in points for this anchor. (not for chart coordinates)
        /// </summary>
        /// <param name="height">height of the anchor.</param>
        /// <param name="width">width of the anchor.</param>
        /// <param name="Workbook">Workbook used to compute the coordinates.</param>
        public void CalcImageCoordsInPoints(ref double height, ref double width, IRowColSize Workbook)
        {
            // This uses the same formula as CalcImageCoords, but with sizes in points.
            height = 0;
            for (int i = Row1 + 1; i < Row2; i++)
            {
                height += GetRowHeightInPoints(Workbook, i);
            }
            height += GetRowHeightInPoints(Workbook, Row1) * (255 - Dy1) / 255;
            if (Row2 == Row1) height -= GetRowHeightInPoints(Workbook, Row2) * (255 - Dy2) / 255;
            else height += GetRowHeightInPoints(Workbook, Row2) * Dy2 / 255;

            width = 0;
            for (int i = Col1 + 1; i < Col2; i++)
            {
                width += GetColWidthInPoints(Workbook, i);
            }
            width += GetColWidthInPoints(Workbook, Col1) * (1024 - Dx1) / 1024;
            if (Col2 == Col1) width -= GetColWidthInPoints(Workbook, Col2) * (1024 - Dx2) / 1024;
            else width += GetColWidthInPoints(Workbook, Col2) * Dx2 / 1024;
        }

        /// <summary>
        /// This uses the same formula in the workbook's raw row units, without dividing by RowMult.
        /// </summary>
        internal double GetRawHeight(IRowColSize Workbook)
        {
            double Result = 0;
            for (int i = Row1 + 1; i < Row2; i++)
            {
                Result += GetRowHeightInTwips(Workbook, i);
            }
            Result += GetRowHeightInTwips(Workbook, Row1) * (255 - Dy1) / 255;
            if (Row2 == Row1) Result -= GetRowHeightInTwips(Workbook, Row2) * (255 - Dy2) / 255;
            else Result += GetRowHeightInTwips(Workbook, Row2) * Dy2 / 255;

            return Result;
        }

        /// <summary>
        /// Converts Dx1 to a pixel number (not in chart coordinates).
        /// </summary>
        /// <param name="Workbook">Workbook used to compute the pixel distance.</param>
        /// <returns>An integer resulting of Dx1 * Column Width in pixels / 1024.</returns>
        public int Dx1Pix(IRowColSize Workbook)
        {
            // Pixel results are rounded to whole numbers, so the four point versions below keep
            // the fraction instead.
            return (int)Math.Round(Dx1 * GetColWidth(Workbook, Col1) / 1024);
        }
    
        /// <summary>
        /// Converts Dy1 to a pixel number (not in chart coordinates).
        /// </summary>
        /// <param name="Workbook">Workbook used to compute the pixel distance.</param>
        /// <returns>An integer resulting of Dy1 * Row Height in pixels / 255.</returns>
        public int Dy1Pix(IRowColSize Workbook)
        {
            return (int)Math.Round(Dy1 * GetRowHeight(Workbook, Row1) / 255);
        }

        /// <summary>
        /// Converts Dx2 to a pixel number (not in chart coordinates).
        /// </summary>
        /// <param name="Workbook">Workbook used to compute the pixel distance.</param>
        /// <returns>An integer resulting of Dx2 * Column Width in pixels / 1024.</returns>
        public int Dx2Pix(IRowColSize Workbook)
        {
            return (int)Math.Round(Dx2 * GetColWidth(Workbook, Col2) / 1024);
        }
    
        /// <summary>
        /// Converts Dy2 to a pixel number (not in chart coordinates).
        /// </summary>
        /// <param name="Workbook">Workbook used to compute the pixel distance.</param>
        /// <returns>An integer resulting of Dy2 * Row Height in pixels / 255.</returns>
        public int Dy2Pix(IRowColSize Workbook)
        {
            return (int)Math.Round(Dy2 * GetRowHeight(Workbook, Row2) / 255);
        }

		/// <summary>
		/// Converts Dx1 to a point number (not in chart coordinates).
		/// </summary>
		/// <param name="Workbook">Workbook used to compute the pixel distance.</param>
		/// <returns>An float resulting of Dx1 * Column Width in Points / 1024.</returns>
		public float Dx1Points(IRowColSize Workbook)
		{
			return (float)(Dx1 * GetColWidthInPoints(Workbook, Col1) / 1024);
		}
	
		/// <summary>
		/// Converts Dy1 to a point number (not in chart coordinates).
		/// </summary>
		/// <param name="Workbook">Workbook used to compute the pixel distance.</param>
		/// <returns>An float resulting of Dy1 * Row Height in Points / 255.</returns>
		public float Dy1Points(IRowColSize Workbook)
		{
			return (float)(Dy1 * GetRowHeightInPoints(Workbook, Row1) / 255);
		}
		
		/// <summary>
		/// Converts Dx2 to a point number (not in chart coordinates).
		/// </summary>
		/// <param name="Workbook">Workbook used to compute the pixel distance.</param>
		/// <returns>An float resulting of Dx2 * Column Width in Points / 1024.</returns>
		public float Dx2Points(IRowColSize Workbook)
		{
			return (float)(Dx2 * GetColWidthInPoints(Workbook, Col2) / 1024);
		}
	
		/// <summary>
		/// Converts Dy2 to a point number (not in chart coordinates).
		/// </summary>
		/// <param name="Workbook">Workbook used to compute the pixel distance.</param>
		/// <returns>An float resulting of Dy2 * Row Height in Points / 255.</returns>
		public float Dy2Points(IRowColSize Workbook)
		{
			return (float)(Dy2 * GetRowHeightInPoints(Workbook, Row2) / 255);
		}


        /// <summary>
        /// Returns a copy of this TClientAnchor.
        /// </summary>
        /// <returns>A new TClientAnchor with the same values as this TClientAnchor.</returns>
        public object Clone()
        {
            // MemberwiseClone copies every field. ChildAnchor is cloned separately so that the
            // copy does not share it.
            TClientAnchor ClonedObject = (TClientAnchor)MemberwiseClone();
            if (ChildAnchor != null) ClonedObject.ChildAnchor = (TChildAnchor)ChildAnchor.Clone();
            return ClonedObject;
        }

        /// <summary>
        /// Returns true if only the values are equal in both Objects
        /// </summary>
        /// <param name="a1">First Object to compare.</param>
        /// <param name="a2">Second Object to compare.</param>
        /// <returns>True if the objects {a1, a2} contain the same values.</returns>
        public static bool EqualValues(TClientAnchor a1, TClientAnchor a2)
        {
            if (a1 == null) return a2 == null;
            if (a2 == null) return false;
            // The backing fields are compared, not the clamped property values.
            return a1.fChartCoords == a2.fChartCoords &&
                a1.fAnchorType == a2.fAnchorType &&
                a1.fCol1 == a2.fCol1 &&
                a1.fDx1 == a2.fDx1 &&
                a1.fRow1 == a2.fRow1 &&
                a1.fDy1 == a2.fDy1 &&
                a1.fCol2 == a2.fCol2 &&
                a1.fDx2 == a2.fDx2 &&
                a1.fRow2 == a2.fRow2 &&
                a1.fDy2 == a2.fDy2 && 
                TChildAnchor.EqualValues(a1.ChildAnchor, a2.ChildAnchor);
		}

        /// <summary>
        /// Returns true if the Objects are equal in type and its values
        /// </summary>
        /// <param name="obj">Object to compare to this object.</param>
        /// <returns>true if <b>obj</b> is the same as <b>this</b>.</returns>
        public override bool Equals(object obj)
        {
            return EqualValues(this, obj as TClientAnchor);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        public override int GetHashCode()
        {
            // These are the same fields that EqualValues compares.
            return Support.HashCombiner.HashObjects(new object[] {fChartCoords,
                                                        fAnchorType,
                                                        fCol1,
                                                        fDx1,
                                                        fRow1,
                                                        fDy1,
                                                        fCol2,
                                                        fDx2,
                                                        fRow2,
                                                        fDy2,
                                                        ChildAnchor});
		}

        /// <summary>
        /// Returns true if targetAnchor is fully contained in this anchor.
        /// </summary>
        /// <param name="targetAnchor">Anchor to check if it is contained in this anchor.</param>
        /// <returns>True when targetAnchor is contained in this anchor.</returns>
        public bool Contains(TClientAnchor targetAnchor)
        {
            // Row and column indexes decide first. Offsets are compared only when an edge falls in
            // the same cell. An anchor always contains an equal anchor.
            if (targetAnchor.Row1 < Row1 || targetAnchor.Col1 < Col1) return false;
            if (targetAnchor.Row2 > Row2 || targetAnchor.Col2 > Col2) return false;
            if (targetAnchor.Row1 == Row1 && targetAnchor.Dy1 < Dy1) return false;
            if (targetAnchor.Row2 == Row2 && targetAnchor.Dy2 > Dy2) return false;
            if (targetAnchor.Col1 == Col1 && targetAnchor.Dx1 < Dx1) return false;
            if (targetAnchor.Col2 == Col2 && targetAnchor.Dx2 > Dx2) return false;
            return true;
        }
    }
    #endregion
}
