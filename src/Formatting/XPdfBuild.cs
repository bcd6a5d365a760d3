/*
 * Turns numbers, colors, rectangles, arrays and bytes into text for PDF output, using invariant
 * culture throughout so the current locale never changes the result. Double and float values go
 * through FormatNumber, integer arrays go through FormatLong, and the array helpers can wrap their
 * output in the PdfNames array tokens.
 */
using System.Text;
using FlexCel.Core;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Globalization;
using System.Web;
using System.Security.Permissions;
using System.Security;

namespace Formatting
{
    /// <summary>
    /// Contains several static methods related to PDF generation.
    /// </summary>
    internal static class PdfFormat
    {
        /// <summary>
        /// Returns a PDF string representing a double number. The string will contain only ASCII characters. 
        /// </summary>
        /// <param name="a">Number to convert.</param>
        /// <returns>PDF string for the number.</returns>
        public static string FormatNumber(double a)
        {
            // Values outside ±4000000 are clamped, so 5e6 is written as "4000000" and -1e7 as
            // "-4000000".
            if (a > 4000000) a = 4000000;
            if (a < -4000000) a = -4000000;
            // "0.####" rounds to four decimals and drops trailing zeros: 2.0 gives "2" and
            // 0.123456 gives "0.1235".
            return a.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same invariant four-decimal format as FormatNumber but with no clamping, so 1e7 is
        /// written as "10000000".
        /// </summary>
        public static string FormatReal(double a)
    	{
	        return a.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatLong(long a)
        {
            return a.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(Color a)
        {
            // Each channel is scaled from 0..255 to 0..1, so R=255, G=128, B=0 gives "1 0.502 0".
            return FormatNumber(a.R/255f) + " " + FormatNumber(a.G/255f) + " " + FormatNumber(a.B/255f);
        }

        /// <summary>
        /// Writes left, top, right and bottom through FormatNumber, so they are clamped too.
        /// </summary>
        public static string FormatRectangleCorners(RectangleF a, bool addBrakets)
        {
            StringBuilder sb = new StringBuilder();
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.OpenArray));
            sb.Append(FormatNumber(a.Left)); sb.Append(" ");
            sb.Append(FormatNumber(a.Top)); sb.Append(" ");
            sb.Append(FormatNumber(a.Right)); sb.Append(" ");
            sb.Append(FormatNumber(a.Bottom));
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.CloseArray));
            return sb.ToString();
        }

        /// <summary>
        /// Writes width and height in place of right and bottom: a rectangle at (10,20) sized 30x40
        /// gives "10 20 30 40".
        /// </summary>
        public static string FormatRectangleSize(RectangleF a, bool addBrakets)
        {
            StringBuilder sb = new StringBuilder();
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.OpenArray));
            sb.Append(FormatNumber(a.Left)); sb.Append(" ");
            sb.Append(FormatNumber(a.Top)); sb.Append(" ");
            sb.Append(FormatNumber(a.Width)); sb.Append(" ");
            sb.Append(FormatNumber(a.Height));
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.CloseArray));
            return sb.ToString();
        }

        /// <summary>
        /// Values are separated by single spaces with none trailing. An empty array gives an empty
        /// string, or just the two tokens when addBrakets is set.
        /// </summary>
        public static string ToString(double[] a, bool addBrakets)
        {
            StringBuilder sb = new StringBuilder();
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.OpenArray));
            for (int i = 0; i < a.Length; i++)
            {
                sb.Append(FormatNumber(a[i]));
                if (i < a.Length - 1) sb.Append(" ");
            }
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.CloseArray));
            return sb.ToString();
        }

        /// <summary>
        /// Each float is widened to double for FormatNumber, so clamping and rounding work as for
        /// doubles.
        /// </summary>
        public static string ToString(float[] a, bool addBrakets)
        {
            StringBuilder sb = new StringBuilder();
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.OpenArray));
            for (int i = 0; i < a.Length; i++)
            {
                sb.Append(FormatNumber(a[i]));
                if (i < a.Length - 1) sb.Append(" ");
            }
            if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.CloseArray));
            return sb.ToString();
        }

        /// <summary>
        /// Uses FormatLong, so unlike the other array overloads there is no clamping or decimal
        /// rounding.
        /// </summary>
        public static string ToString(int[] a, bool addBrakets)
    	{
	        StringBuilder sb = new StringBuilder();
	        if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.OpenArray));
	        for (int i = 0; i < a.Length; i++)
	        {
		        sb.Append(FormatLong(a[i]));
		        if (i < a.Length - 1) sb.Append(" ");
	        }
	        if (addBrakets) sb.Append(PdfNames.GetString(FlexCel.Pdf.TPdfToken.CloseArray));
	        return sb.ToString();
        }

        public static string FormatHexBytes(byte[] a, bool addBrakets)
        {
            StringBuilder sb = new StringBuilder(a.Length * 2 + 4);
            if (addBrakets) sb.Append("<");
            for (int i = 0; i < a.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, so {0x0A, 0xFF} gives "0AFF", or
                // "<0AFF>" with brackets.
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}", a[i]);
            }
            if (addBrakets) sb.Append(">");
            return sb.ToString();
        }
    }
}
