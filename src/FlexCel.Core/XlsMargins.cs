namespace FlexCel.Core
{
    /// <summary>
    /// Holds the margins of a printing page, in inches.
    /// </summary>
    public class TXlsMargins
    {
        /// <summary>
        /// Values are in inches and are stored without validation, so negative values and any
        /// overlap between margins are accepted.
        /// </summary>
        private double fLeft;
        private double fTop;
        private double fRight;
        private double fBottom;
        private double fHeader;
        private double fFooter;

        /// <summary>
        /// Defines the distance from the left side of the printed sheet to the data in the page.
        /// </summary>
        public double Left {get{return fLeft;} set{fLeft = value;}}

        /// <summary>
        /// Defines the distance from the top side of the printed sheet to the data in the page.
        /// </summary>
        public double Top {get{return fTop;} set{fTop = value;}}

        /// <summary>
        /// Defines the distance from the right side of the printed sheet to the data in the page.
        /// </summary>
        public double Right {get{return fRight;} set{fRight = value;}}

        /// <summary>
        /// Defines the distance from the bottom side of the printed sheet to the data in the page.
        /// </summary>
        public double Bottom {get{return fBottom;} set{fBottom = value;}}

        /// <summary>
        /// Defines the distance from the top of the printed sheet to the header text area.
        /// </summary>
        public double Header {get{return fHeader;} set{fHeader = value;}}

        /// <summary>
        /// Defines the distance from the bottom of the printed sheet to the footer text area. 
        /// </summary>
        public double Footer {get{return fFooter;} set{fFooter = value;}}

        /// <summary>
        /// Creates an empty TXlsMargins object with its values set to 0.
        /// </summary>
        public TXlsMargins()
        {
        }

        /// <summary>
        /// Creates a new TXlsMargins object with the specified values.
        /// </summary>
        /// <param name="aLeft">Left margin</param>
        /// <param name="aTop">Top margin</param>
        /// <param name="aRight">Right margin</param>
        /// <param name="aBottom">Bottom margin</param>
        /// <param name="aHeader">Header margin</param>
        /// <param name="aFooter">Footer margin</param>
        public TXlsMargins(double aLeft, double aTop, double aRight, double aBottom, double aHeader, double aFooter)
        {
            // Header and Footer are measured from the page edges independently of Top and Bottom.
            // Nothing here keeps them inside those margins.
            Left = aLeft;
            Top = aTop;
            Right = aRight;
            Bottom = aBottom;
            Header = aHeader;
            Footer = aFooter;
        }

    }
}
