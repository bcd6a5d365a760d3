namespace FlexCel.Core
{
        /// <summary>
        /// Arguments passed to a user defined function.
        /// </summary>
    public class TUdfEventArgs
    {
        /// <summary>
        /// Set only by the constructor and exposed read-only, so a function sees a fixed
        /// calculation position.
        /// </summary>
        private ExcelFile xls;
        private int sheet;
        private int row;
        private int col;

        /// <summary>
        /// Creates a new <see cref="TUdfEventArgs"/> instance.
        /// </summary>
        /// <param name="aXls">Workbook being calculated.</param>
        /// <param name="aSheet">Sheet being calculated.</param>
        /// <param name="aRow">Row Calculated.</param>
        /// <param name="aCol">Col calculated</param>
        public TUdfEventArgs(ExcelFile aXls, int aSheet, int aRow, int aCol)
        {
            // Values are stored as given, with no check, including a null workbook or any sheet,
            // row or column number.
            xls = aXls;
            sheet = aSheet;
            row = aRow;
            col = aCol;
        }

        /// <summary>
        /// Workbook being calculated.
        /// </summary>
        public ExcelFile Xls { get { return xls; } }
        /// <summary>
        /// Sheet being calculated.
        /// </summary>
        public int Sheet { get { return sheet; } }
        /// <summary>
        /// Row being calculated
        /// </summary>
        public int Row { get { return row; } }
        /// <summary>
        /// Col being calculated.
        /// </summary>
        public int Col { get { return col; } }

    }
}
