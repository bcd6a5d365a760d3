/*
 * Turns the font differences between Excel text runs into HTML tags or CSS, and converts .NET
 * values and DateTime to and from the serial numbers stored in cells. It also supplies small value
 * types, comparers and collections used elsewhere. BuildFontChangeTags and AppendFontCss compare a
 * new font against a base font and keep a running closingTags buffer that the caller passes back
 * on each call, so each run's opening text first closes the previous run. ConvertToAllowedObject
 * reduces any object to a string, double, bool, error value or null, sending dates through
 * FlxDateTime, whose two private Try helpers are inverse conversions between serial days and
 * DateTime ticks. TDataValidationInfo, TUnsupportedFormula and TPointF define value equality so
 * they can be compared, sorted or used as dictionary keys, and SystemUtils gathers null-tolerant
 * array comparisons and environment checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Globalization;
using System.IO;
using Support;


namespace FlexCel.Core
{
    public static class THtmlTagCreator
    {
            /// <summary>
            /// Formats with the invariant culture, so numbers written into tags and CSS do not
            /// depend on the current thread culture.
            /// </summary>
            private static string FormatInvariant(string format, object[] args)
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }



        /// <summary>
        /// Opens a colour run. Inline style yields a font element with a color attribute, and any
        /// other style yields a span with a CSS color. The caller must close it with EndFontColor
        /// using the same style so the closing tag matches.
        /// </summary>
        public static string StartFontColor(Color aColor, THtmlStyle htmlStyle)
        {
            if (htmlStyle == THtmlStyle.Inline)
            {

                return FormatInvariant("<font color = \'{0}\'>", new object[]{THtmlColors.GetColor(aColor)});
            }
            else
            {
                return FormatInvariant("<span style = \'color:{0};'>", new object[]{THtmlColors.GetColor(aColor)});
            }

        }


        /// <summary>
        /// Returns the closing counterpart of StartFontColor for the same style; mixing styles
        /// would close a font element with a span or the reverse.
        /// </summary>
        public static string EndFontColor(THtmlStyle htmlStyle)
        {
            if (htmlStyle == THtmlStyle.Inline)
            {
                return "</font>";
            }
            else
            {
                return "</span>";
            }
        }

        

        /// <summary>
        /// Produces the HTML that switches from one run to the next. closingTags is state shared
        /// across calls: on entry it holds the tags that close the previous run, and on exit it
        /// holds the tags that will close the run opened here. The caller therefore passes the same
        /// builder back for the next run and emits whatever remains at the end. Every comparison is
        /// against baseFont, so only differences from it produce markup.
        /// </summary>
        internal static string BuildFontChangeTags(ExcelFile workbook, TFlxFont baseFont, TFlxFont previousFont, TFlxFont newFont, THtmlVersion htmlVersion, THtmlStyle htmlStyle, ref StringBuilder closingTags, IHtmlFontEvent fontEvent, bool useRawSize)
        {

            if (htmlStyle == THtmlStyle.Inline)
            {
                // The previous run's closing tags are emitted before any new opening tag, so one
                // run never nests inside another.
                StringBuilder openTags = new StringBuilder(closingTags.ToString());
                closingTags.Length = 0;

                // A style tag is added only when the new font turns the style on and the base
                // lacks it. If the base already has the style, nothing is written here.
                if ((baseFont.Style & TFlxFontStyles.Bold) == 0 && (newFont.Style & TFlxFontStyles.Bold) != 0)
                {
                    openTags.Append("<b>");
                    // Inserting at position 0 builds the closing tags in the reverse order of
                    // opening, keeping elements properly nested. For example, opening <b><i> gives
                    // closing </i></b>.
                    closingTags.Insert(0, "</b>");
                }

                if ((baseFont.Style & TFlxFontStyles.Italic) == 0 && (newFont.Style & TFlxFontStyles.Italic) != 0)
                {
                    openTags.Append("<i>");
                    closingTags.Insert(0, "</i>");
                }


                if ((baseFont.Style & TFlxFontStyles.StrikeOut) == 0 && (newFont.Style & TFlxFontStyles.StrikeOut) != 0)
                {
                    openTags.Append("<strike>");
                    closingTags.Insert(0, "</strike>");
                }

                if ((baseFont.Style & TFlxFontStyles.Subscript) == 0 && (newFont.Style & TFlxFontStyles.Subscript) != 0)
                {
                    openTags.Append("<sub>");
                    closingTags.Insert(0, "</sub>");
                }

                if ((baseFont.Style & TFlxFontStyles.Superscript) == 0 && (newFont.Style & TFlxFontStyles.Superscript) != 0)
                {
                    openTags.Append("<sup>");
                    closingTags.Insert(0, "</sup>");
                }

                if (baseFont.Underline == TFlxUnderline.None && newFont.Underline != TFlxUnderline.None)
                {
                    openTags.Append("<u>");
                    closingTags.Insert(0, "</u>");
                }

                // One font element carries size, face and colour together, with only the
                // attributes that differ from the base.
                if (baseFont.Size20 != newFont.Size20 || baseFont.Name != newFont.Name || baseFont.Color != newFont.Color)
                {
                    openTags.Append("<font");

                    if (baseFont.Size20 != newFont.Size20)
                    {
                        int htmlSize = 1;
                        // useRawSize writes Size20 unchanged into the size attribute and skips the
                        // mapping to the 1 to 7 scale below.
                        if (useRawSize)
                        {
                            htmlSize = newFont.Size20;
                        }
                        else
                        {
                            // Maps point sizes (Size20 / 20) to HTML sizes 1 to 7. A size moves up
                            // a step once it reaches the midpoint between neighbouring entries.
                            // Example: Size20 = 220 gives 11 points; 11 is not below 8.5 (size 2)
                            // or 10.5 (size 3) but is below 13, so the loop stops at size 3. Below
                            // 8.5 points the initial size 1 stays, and 29 points or more gives 7.
                            int[] htmlSizes = new int[] {8, 9, 12, 14, 18, 24, 34};
                            float points = newFont.Size20 / 20.0f;
                            for (int index = 1; index < htmlSizes.Length; index++)
                            {
                                if (points < (htmlSizes[index] + htmlSizes[index - 1]) / 2.0f)
                                    break;
                                htmlSize = index + 1;
                            }
                        }

                        openTags.Append(FormatInvariant(" size = \'{0}\'", new object[]{htmlSize}));
                    }

                    if (baseFont.Name != newFont.Name)
                    {
                        openTags.Append(FormatInvariant(" face = \'{0}\'", new object[]{newFont.Name}));
                    }

                    if (baseFont.Color != newFont.Color)
                    {
                        // The font colour is resolved against the workbook with black as the
                        // fallback passed to ToColor, then written as an HTML colour string.
                        openTags.Append(FormatInvariant(" color = \'{0}\'", new object[]{
                            THtmlColors.GetColor(newFont.Color.ToColor(workbook, Color.Black))
                            }));
                    }
                    openTags.Append(">");
                    closingTags.Insert(0, "</font>");
                }

                return openTags.ToString();
            }
            else
            {
                // CSS mode puts every difference from the base into the style attribute of one
                // span.
                StringBuilder css = new StringBuilder();
                AppendFontCss(workbook, baseFont, newFont, fontEvent, css);

                // When there are differences, the result closes the previous run and opens a new
                // span, and closingTags is left holding only this run's </span>.
                if (css.Length > 0)
                {
                    string result = closingTags.ToString() + FormatInvariant("<span style =\'{0}'>"
                        , new object[] {css.ToString()});
                    closingTags.Length = 0;
                    closingTags.Append("</span>");
                    return result;
                }
                else
                {
                    // With no differences, only the previous run's closing tags are returned and
                    // closingTags is cleared, so the next call has nothing to close.
                    css.Append(closingTags.ToString());
                    closingTags.Length = 0;
                    return css.ToString();

                }
            }
        }
        

        /// <summary>
        /// Appends a CSS declaration to css for each property in which newFont differs from
        /// baseFont. Unlike the inline path, a style the base has and the new font lacks is written
        /// explicitly, such as font-weight:normal.
        /// </summary>
        internal static void AppendFontCss(ExcelFile workbook, TFlxFont baseFont, TFlxFont newFont, IHtmlFontEvent fontEvent, StringBuilder css)
        {
            // Masking both fonts with the same flag and comparing the results detects a change in
            // either direction.
            if (((short)(baseFont.Style) & (short)(TFlxFontStyles.Bold)) !=
             ((short)(newFont.Style) & (short)(TFlxFontStyles.Bold)))
            {
                string weight = ((newFont.Style & TFlxFontStyles.Bold) == 0) ? "normal" : "bold";
                css.Append(FormatInvariant("font-weight:{0};", new object[]{weight}));
            }

            if (((short)(baseFont.Style) & (short)(TFlxFontStyles.Italic)) !=
             ((short)(newFont.Style) & (short)(TFlxFontStyles.Italic)))
            {
                string fontStyle = ((newFont.Style & TFlxFontStyles.Italic) == 0) ? "normal" : "italic";
                css.Append(FormatInvariant("font-style:{0};", new object[]{fontStyle}));
            }

            // Text decoration is written whenever the new font has strikeout or underline, whether
            // or not the base differs. Both together give "line-through underline"; underline
            // alone gives the value with a leading space, which CSS treats as whitespace.
            bool underline = !(newFont.Underline == TFlxUnderline.None);
            bool strikeOut = !((newFont.Style & TFlxFontStyles.StrikeOut) == 0);

            if (strikeOut || underline)
            {
                string decoration = string.Empty;

                if (strikeOut)
                {
                    decoration += "line-through";
                }

                if (underline)
                {
                    decoration += " underline";
                }

                if (decoration.Length > 0)
                {
                    css.Append(FormatInvariant(@"text-decoration:{0};", new object[]{decoration}));
                }
            }
            // Subscript and superscript share the vertical-align property, so a change in either
            // flag rewrites it. Subscript wins if both are set, and baseline is written when
            // neither is.
            if (((short)(baseFont.Style) & (short)(TFlxFontStyles.Subscript)) !=
              ((short)(newFont.Style) & (short)(TFlxFontStyles.Subscript)) ||
              ((short)(baseFont.Style) & (short)(TFlxFontStyles.Superscript)) !=
              ((short)(newFont.Style) & (short)(TFlxFontStyles.Superscript)))
            {
                string align = "baseline";

                if ((newFont.Style & TFlxFontStyles.Subscript) != 0)
                {
                    align = "sub";
                }
                else if ((newFont.Style & TFlxFontStyles.Superscript) != 0)
                {
                    align = "super";
                }

                css.Append(FormatInvariant("vertical-align:{0};", new object[]{align}));
            }

            if (baseFont.Size20 != newFont.Size20)
            {
                // The ## pattern prints no decimals, so the point size is printed as a whole
                // number; for example, Size20 = 220 prints font-size:11pt.
                css.Append(FormatInvariant("font-size:{0:##}pt;", new object[]{newFont.Size20 / 20.0f}));
            }
            if (baseFont.Name != newFont.Name)
            {
                // The family starts as the font name. A name containing a space is wrapped in
                // double quotes before the event runs, so a handler sees, and may replace, the
                // already quoted value. Without a handler the quoted or plain name is used as is.
                HtmlFontEventArgs fontArgs = new HtmlFontEventArgs(workbook, newFont, newFont.Name);                
                
                if (fontArgs.FontFamily != null && fontArgs.FontFamily.IndexOf(" ") >= 0)
                {
                    fontArgs.FontFamily = "\""+fontArgs.FontFamily+"\"";
                }
                if (fontEvent != null) fontEvent.DoHtmlFont(fontArgs);
                // Whatever FontFamily holds after the handler is written verbatim.
                css.Append(FormatInvariant("font-family:{0};", new object[]{fontArgs.FontFamily}));
            }

            if (baseFont.Color != newFont.Color)
            {
                // Colour is resolved the same way as in the inline path, with black as the
                // fallback.
                css.Append(FormatInvariant("color:{0};", new object[]{THtmlColors.GetColor(newFont.Color.ToColor(workbook, Color.Black))}));
            }
        }

        internal static string StringBuilderText(StringBuilder builder)
        {
            return builder.ToString();
            
        }
    }
}



namespace FlexCel.Core
{

    /// <summary>
    /// Mutable pair of single-precision coordinates with value equality. Two points are equal only
    /// when both coordinates compare exactly equal, and the hash combines both coordinates so equal
    /// points hash alike.
    /// </summary>
    public struct TPointF
    {
        

        float x;
        float y;

        public TPointF(float aX, float aY)
        {
            x = aX;
            y = aY;
        }

        public float X
        {
            get
            {
                return x;
            }
            set
            {
                x = value;
            }
        }

        public float Y
        {
            get
            {
                return y;
            }
            set
            {
                y = value;
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TPointF)) return false;
            TPointF p2 = (TPointF)obj;
            return p2.X == X && p2.Y == Y;
        }

        public static bool operator ==(TPointF b1, TPointF b2)
        {
            return b1.Equals(b2);
        }

        public static bool operator !=(TPointF b1, TPointF b2)
        {
            return !(b1 == b2);
        }

        public override int GetHashCode()
        {
            return HashCombiner.CombineHashes(new int[] {
                X.GetHashCode(),
                Y.GetHashCode()});
        }

        /// <summary>
        /// String.Format is called without a culture, so the decimal separator in the text follows
        /// the current culture.
        /// </summary>
        public override string ToString()
        {
            return String.Format("X: {0}, Y: {1}", X, Y);
        }

}
}



namespace FlexCel.Core
{

///<summary>
/// THyperLink class stores the information of a hyperlink inside a worksheet.
///</summary>
///<remarks>
/// <para>In Excel, hyperlinks can either point to a url, a network file, a local file, or an email address or they
///  can point to a text mark inside the current worksheet. </para>
///</remarks>
public class THyperLink : ICloneable
	{
		#region Private Vars
		THyperLinkType linkType;
		string description;
		string targetFrame;
		string textMark;
		string text;
		string hint;
		#endregion

		#region Public Interface
		#region Creators
		///<summary>
		///Creates a new instance of <see cref="THyperLink"/>.
		///</summary>
		public THyperLink() 
		{
		}

			///<summary>
			///Creates a new instance of <see cref="THyperLink"/>.
			///</summary>
			/// <param name="aLinkType">Type of hyperlink.</param>
			/// <param name="aText">The text the the user sees as the displayed link.</param>
			/// <param name="aDescription">The description of the hyperlink. Tooltip description.</param>
			/// <param name="aTargetFrame">This is used to dictate which frame that the link should be targetted at.</param>
			/// <param name="aTextMark">Used for links to cells, must be in the format described in <see cref="TextMark"/>.</param>
		public THyperLink(THyperLinkType aLinkType, string aText, string aDescription, string aTargetFrame, string aTextMark)
		{
				// Assigns through the property setters, which store the values directly; Hint is
				// left null by both constructors.
				LinkType = aLinkType;
				Text = aText;
				Description = aDescription;
				TargetFrame = aTargetFrame;
				TextMark = aTextMark;
		}
		#endregion

		#region Properties
		///<summary>
		///Type of hyperlink.
		///</summary>
		public THyperLinkType LinkType 
		{
			get {return linkType;}
			set {linkType = value;}
		}

		/// <summary>
		/// The text that Excel displays when the hyperlink is created. You typically place a link on a UI button or link, this
		/// is that text.
		/// </summary>
		public string Text 
		{
			get {return text;}
			set {text = value;}
		}

			/// <summary>
			/// The description of the hyperlink.  This is the text that is displayed when the mouse moves over the control.
			/// </summary>
		public string Description 
		{
			get {return description;}
			set {description = value;}
		}

		///<summary>
		///This is optional. If it is not specified, then Excel ignores it. If a target frame is specified,
		///then this dictates which frame is the link is targetted at. (For example, _blank).
		///</summary>
		public string TargetFrame 
		{
			get {return targetFrame;}
			set {targetFrame = value;}
		}

		///<summary>
		///This can be used to specify information that the hyperlink is to specify. For example, for a link
		///to the URL www.google.com, then it would be "http://www.google.com".
		///</summary>
		/// <remarks>
		/// <para> to a word document, TextMark can be used to specify a bookmark in the target document plus 
		/// a target frame. For example, for a TextMark of "MyDocument.doc#BookMark1, SomeFrame", this 
		/// means that the link points to the document MyDocument.doc, bookmarked at BookMark1, and it 
		/// should show this information on the target frame, SomeFrame, which is just a name for the 
		/// frame (because Word documents do not have target frames).</para>
		/// </remarks>
		public string TextMark 
		{
			get {return textMark;}
			set {textMark = value;}
		}

		public string Hint 
		{
			get {return hint;}
			set {hint = value;}
		}
		#endregion

		#endregion

		#region Implementing ICloneable
		///<summary>
		///Returns a copy of this<see cref="THyperLink"/>.
		///</summary>
		///<returns>A Copy of this <see cref="THyperLink"/>.</returns>
		public object Clone()
		{
			// A memberwise copy gives an independent object here because every field is an enum or
			// an immutable string.
			return this.MemberwiseClone();
		}
		#endregion

	}
}
namespace FlexCel.Core
{

    public static class TExcelTypes
    {
        /// <summary>
        /// Classifies a value by the kind of cell it would produce. Every integer, floating-point
        /// and decimal type counts as Number, and Char counts as String. Any type not matched
        /// below, such as an array, yields Unknown.
        /// </summary>
        public static TCellType ObjectToCellType(object o)
        {
            if (o == null) return TCellType.Empty;
            // Error, formula and rich-string values are tested before the type-code switch, which
            // would not classify them this way.
            if (o is TFlxFormulaErrorValue) return TCellType.Error;
            if (o is TFormula) return TCellType.Formula;
            if (o is TRichString) return TCellType.String;

            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return TCellType.Number;
                case TypeCode.DateTime:
                    return TCellType.DateTime;
                case TypeCode.Char:
                case TypeCode.String:
                    return TCellType.String;
                case TypeCode.Boolean:
                    return TCellType.Bool;
                case TypeCode.Empty:
                // DBNull maps to Empty, just like null.
                case TypeCode.DBNull:
                    return TCellType.Empty;
            }

            return TCellType.Unknown;
        }


        /// <summary>
        /// Reduces any value to a form the library stores: null, a string, a double, a bool or a
        /// formula error value. Formulas are replaced by their converted Result, and arrays by
        /// their converted top-left element, each through recursion.
        /// </summary>
        public static object ConvertToAllowedObject(object o, bool Dates1904)
        {
            if (o == null) return o;

            if (o is TRichString) return ((TRichString)o).ToString();
            if (o is TFlxFormulaErrorValue) return o;

            TFormula fmla = o as TFormula;
            if (fmla != null)
            {
                return ConvertToAllowedObject(fmla.Result, Dates1904);
            }

            if (o is TAlienValue)
            {
                // Any TAlienValue becomes the number 0.
                return 0.0;
            }

            object[,] oa = o as object[,];
            // An array with a zero dimension is not unwrapped; it falls through the switch and
            // ends as its string form.
            if (oa != null && oa.GetLength(0) > 0 && oa.GetLength(1) > 0)
            {
                return ConvertToAllowedObject(oa[0,0], Dates1904);
            }


            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Every numeric type is widened to double; for example, the decimal 1.5m
                    // becomes 1.5.
                    return Convert.ToDouble(o);
                case TypeCode.DateTime:
                    // Dates become serial numbers in the workbook's date system. ToOADate throws
                    // for dates outside its range instead of returning a flag.
                    return FlxDateTime.ToOADate((DateTime)o, Dates1904);
                case TypeCode.Char:
                    return Convert.ToString(o);
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    return null;
                case TypeCode.Boolean:
                    return o;
            }

            // Any other type ends as its Convert.ToString text.
            return Convert.ToString(o);
        }
    }

    /// <summary>
    /// Static helper class to convert already parsed values to DateTime and vice versa.
    /// </summary>
    public static class FlxDateTime
    {
        /// <summary>
        /// Millisecond offset added to serial-day milliseconds before they become DateTime ticks.
        /// TryTicksToDoubleDate subtracts the same amount in ticks (599264352000000000, this value
        /// times 10000), so the two conversions invert each other.
        /// </summary>
        const long DoubleDateOffset = 59926435200000L;


        /// <summary>
        /// Convert a double date value to DateTime ticks.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="ResultDate"></param>
        /// <returns>Whether the value was in the valid range of that can be converted to a date.</returns>
        static bool TryDoubleDateToTicks(double value, out long ResultDate)
        {
            ResultDate = 0;
            // Serials outside the open interval (-657435, 2958466) fail at once, leaving
            // ResultDate at 0.
            if (value >= 2958466 || value <= -657435) return false;

            // Adding half a millisecond with the value's sign rounds to the nearest millisecond,
            // away from zero, before the cast truncates.
            double d = value >= 0 ? 0.5 : -0.5;
            long millis = (long)((value * 86400000) + d);
            // For negative serials the whole part counts days backwards while the fraction counts
            // time forwards, so the time part is mirrored. Example: -1.25 gives -108000000 ms; its
            // remainder, -21600000, doubled and subtracted yields -64800000 ms.
            if (millis < 0) millis -= (millis % 86400000) * 2;

            millis += DoubleDateOffset;
            // After the offset, the millisecond count must lie from zero up to this bound;
            // otherwise no DateTime can be built and the method fails.
            if (millis < 0 || millis >= 315537897600000L) return false;

            // One millisecond is 10000 DateTime ticks.
            ResultDate = millis * 10000;      
            return true;
        }


        /// <summary>
        /// Converts DateTime ticks to an OADate
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="ResultDate"></param>
        /// <returns></returns>
        static bool TryTicksToDoubleDate(long value, out double ResultDate)
        {
            // Zero ticks, the tick count of default(DateTime), maps straight to serial 0 instead
            // of going through the offset.
            if (value == 0)
            {
                ResultDate = 0.0;
                return true;
            }
            // Tick counts below 864000000000 are shifted up by the base before conversion, so they
            // come out as serials from 0 up to just under 1 instead of failing the next check.
            if (value < 864000000000L) value += 599264352000000000L;
            // Anything still below 31241376000000000 ticks fails, with a result of 0.
            if (value < 31241376000000000L)
            {
                ResultDate = 0;
                return false;
            }
            
            // Integer division drops any ticks below a whole millisecond.
            long millis = (value - 599264352000000000L) / 10000;
            // Mirrors the negative-serial handling in TryDoubleDateToTicks. Example: -64800000 ms
            // has remainder -64800000, so (86400000 - 64800000) * 2 = 43200000 is subtracted,
            // giving -108000000 ms, which is serial -1.25 again. Whole negative days, with
            // remainder 0, pass unchanged.
            if (millis < 0)
            {
                long num = millis % 86400000L;
                if (num != 0) millis -= (86400000L + num) * 2;
            }
            ResultDate = ((double)millis / 86400000);
            return true;
        }

        /// <summary>
        /// Converts a DateTime object to an OADate
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="Dates1904">Whether the date is 1904 based.</param>
        /// <returns></returns>
        public static double ToOADate(DateTime value, bool Dates1904)
        {
            // A failed conversion raises the library's invalid-date error. For 1904-based
            // workbooks the serial is then lowered by 1462.
            double result;
            if (!TryTicksToDoubleDate(value.Ticks, out result))
                FlxMessages.ThrowException(FlxErr.ErrInvalidDate, "Date", value, 31241376000000000L, "x");
          
            if (Dates1904) result -= 1462.0;
            return result;
        }
        /// <summary>
        /// Converts a DateTime object to an OADate
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="Dates1904">Whether the date is 1904 based.</param>
        /// <param name="ResultDate">The converted date.</param>
        /// <returns>If the date is valid.</returns>
        public static bool TryToOADate(DateTime value, bool Dates1904, out double ResultDate)
        {
            // Same conversion and 1904 shift as ToOADate, but a failure is returned as false
            // instead of thrown.
            if (!TryTicksToDoubleDate(value.Ticks, out ResultDate))
                return false;

            if (Dates1904) ResultDate = ResultDate - 1462.0;
            return true;
        }

        /// <summary>
        /// Converts an OADate to DateTime.
        /// </summary>
        /// <param name="value">Value tocoNvert.</param>
        /// <param name="Dates1904">Whether the date is 1904 based.</param>
        /// <returns></returns>
        public static DateTime FromOADate(double value, bool Dates1904)
        {
            // The 1462 shift is applied before the range check, so the bounds refer to the shifted
            // serial.
            if (Dates1904) value += 1462.0;
            long result;
            if (!TryDoubleDateToTicks(value, out result))
                FlxMessages.ThrowException(FlxErr.ErrInvalidDate, "Date", value, -657435.0, 2958466.0);

            return new DateTime(result);
        }


        /// <summary>
        /// Returns true if the double is a valid date.
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <param name="Dates1904">If the value is 1904 based or not.</param>
        /// <returns></returns>
        public static bool IsValidDate(double value, bool Dates1904)
        {
            // Uses the same serial bounds as the first check in TryDoubleDateToTicks, after the
            // same 1904 shift, without converting.
            if (Dates1904) value += 1462.0;
            if (value >= 2958466 || value <= -657435) return false;

            return true;
        }



        /// <summary>
        /// Converts an OADate to DateTime.
        /// </summary>
        /// <param name="value">Value tocoNvert</param>
        /// <param name="ResultDate">Converted Date</param>
        /// <returns></returns>
        public static bool TryFromOADate(double value, bool Dates1904, out DateTime ResultDate)
        {
            // ResultDate is DateTime.MinValue whenever the method returns false.
            ResultDate = DateTime.MinValue;
            if (Dates1904) value += 1462.0;
            long res;
            if (!TryDoubleDateToTicks(value, out res))
                return false;

            ResultDate = new DateTime(res);
            return true;
        }

    }

}

namespace FlexCel.Core
{

    /// <summary>
    /// Represents the information of a formula wtih unsupported functions.
    /// </summary>
    public class TUnsupportedFormulaList
    {
        internal TCellAddress cellAddress;
        /// <summary>
        /// formulas keeps insertion order for indexing, while formulaSet is used only for its keys,
        /// giving a hash lookup that drops duplicates.
        /// </summary>
        List<TUnsupportedFormula> formulas = new List<TUnsupportedFormula>();
        Dictionary<TUnsupportedFormula, int> formulaSet = new Dictionary<TUnsupportedFormula, int>();

        ///<summary>
        /// Creates a new Instance of <see cref="TUnsupportedFormulaList"/>.
        ///</summary>
        public TUnsupportedFormulaList(){}

        ///<summary>
        /// Number of unsupported formulas.
        ///</summary>
        public int Count {get {return formulas.Count;}}

        ///<summary>
        /// Adds a new element to the list
        ///</summary>
        ///<param name="fmla"></param>
        public void Add(TUnsupportedFormula fmla)
        {
            // Duplicates are judged by TUnsupportedFormula's value equality. A second entry with
            // the same error type, cell, function and file is ignored, and Count does not grow.
            if (formulaSet.ContainsKey(fmla)) return;
            formulaSet.Add(fmla, 0);
            formulas.Add(fmla);
        }

        ///<summary>
        /// Returns an Unsupported formula by index, the first one is 0.
        ///</summary>
        public TUnsupportedFormula this[int index]
        {
            get { return formulas[index]; }
            set { formulas[index] =  value; }
        }
    }

    /// <summary>
    /// Represents the information of a formula with unsupported functions.
    /// </summary>
    public class TUnsupportedFormula
    {
        TUnsupportedFormulaErrorType errorType;
        TCellAddress cell;
        string functionName;
        string fileName;

        /// <summary>
        /// Creates a new instance of <see cref="TUnsupportedFormula"/>.
        /// </summary>
        public TUnsupportedFormula() {}

        ///<summary>
        /// Creates a new instance of <see cref="TUnsupportedFormula"/>.
        ///</summary>
        ///<param name="aErrorType">The type of error.</param>
        ///<param name="aCell">The address of the cell.</param>
        ///<param name="aFunctionName">The name of the function.</param>
        ///<param name="aFileName">The name of the file.</param>
        public TUnsupportedFormula(TUnsupportedFormulaErrorType aErrorType, TCellAddress aCell, string aFunctionName, string aFileName)
        {
            errorType = aErrorType;
            cell = aCell;
            functionName = aFunctionName;
            fileName = aFileName;
        }
        ///<summary>
        /// The type of error
        ///</summary>
        public TUnsupportedFormulaErrorType ErrorType
        {
            get { return errorType; }
            set { errorType = value; }
        }
        ///<summary>
        /// Cell where the formula is defined.
        ///</summary>
        public TCellAddress Cell
        {
            get { return cell; }
            set { cell = value; }
        }

        ///<summary>
        /// Unsupported function name.
        ///</summary>
        public string FunctionName
        {
            get { return functionName; }
            set { functionName = value; }
        }

        ///<summary>
        /// File name, if the function is not supported because it references an external file.
        ///</summary>
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal instances hash alike and work
        /// as dictionary keys in TUnsupportedFormulaList.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCombiner.HashObjects(new object[] { errorType, cell, functionName, fileName });
        }

        public override bool Equals(object obj)
        {
            TUnsupportedFormula other = obj as TUnsupportedFormula;
            if (other == null) return false;
            // Cell is compared with Object.Equals, so two null cells match. The string fields use
            // ordinal ==, so names that differ only in case are different.
            return errorType == other.errorType && Object.Equals(cell, other.cell) && functionName == other.functionName && fileName == other.fileName;
        }

    }

}
namespace Support
{
    /// <summary>
    /// Counter keyed by string, ignoring case under the invariant culture, so "Sheet1" and "SHEET1"
    /// share one entry.
    /// </summary>
    internal sealed class CaseInsensitiveCounts : Dictionary<string, int>{public CaseInsensitiveCounts()
            : base(StringComparer.InvariantCultureIgnoreCase)
    {
         }}


    /// <summary>
    /// Counter whose keys are compared case-sensitively under the invariant culture, so "a" and "A"
    /// are separate entries.
    /// </summary>
    internal sealed class InvariantCounts : Dictionary<string, int> { public InvariantCounts()
            : base(StringComparer.InvariantCulture)
        { }}


    internal sealed class IntStringMap : Dictionary<int, string>
    { }


    /// <summary>
    /// String-to-string map with case-sensitive, invariant-culture keys.
    /// </summary>
    internal sealed class InvariantStringMap : Dictionary<string, string>
    {
        public  InvariantStringMap()
            : base(StringComparer.InvariantCulture)
    {}
    }

    /// <summary>
    /// Thin wrapper over List&lt;double&gt; that allows adding, appending, reading, counting,
    /// sorting and copying out; it offers no removal or replacement.
    /// </summary>
    internal class DoubleList
    {
        List<double> values;

        public DoubleList()
        {
            values = new List<double>();
        }

        /// <summary>
        /// List.ToArray returns a new array, so changes to the result do not reach the list.
        /// </summary>
        public double[] ToArray()
        {
            return values.ToArray();
        }

        public void Add(double value)
        {
            values.Add(value);
        }

        public void AppendFrom(DoubleList other)
        {
            // Appends the other list's values, in their current order, after this list's values.
            values.AddRange(other.values);
        }

        public double this[int index]
        {
            get { return values[index]; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        public void Sort()
        {
            // Sorts ascending with the default double comparison, which places NaN before every
            // number.
            values.Sort();
        }
    }

}
namespace FlexCel.Core
{
    /// <summary>
    /// Settings of one data validation rule with a total ordering, so rules can be sorted and
    /// identical ones found. Equality is defined as CompareTo returning 0.
    /// </summary>
    public class TDataValidationInfo : IComparable
    {
        TDataValidationDataType validationType;
        TDataValidationConditionType condition;
        string firstFormula;
        string secondFormula;
        bool ignoreEmptyCells;
        bool inCellDropDown;
        bool explicitList;
        bool showErrorBox;
        string errorBoxCaption;
        string errorBoxText;
        bool showInputBox;
        string inputBoxCaption;
        string inputBoxText;
        TDataValidationIcon errorIcon;
        TDataValidationImeMode imeMode;

        public TDataValidationInfo()
        {
            // Both constructors start with ImeMode set to NoControl; the long constructor takes no
            // IME argument.
            imeMode = TDataValidationImeMode.NoControl;
        }

        public TDataValidationInfo(TDataValidationDataType aValidationType, TDataValidationConditionType aCondition,
            string aFirstFormula, string aSecondFormula, bool aIgnoreEmptyCells, bool aInCellDropDown,
            bool aExplicitList, bool aShowErrorBox, string aErrorBoxCaption, string aErrorBoxText,
            bool aShowInputBox, string aInputBoxCaption, string aInputBoxText, TDataValidationIcon aErrorIcon)
        {
            ValidationType = aValidationType;
            Condition = aCondition;
            FirstFormula = aFirstFormula;
            SecondFormula = aSecondFormula;
            IgnoreEmptyCells = aIgnoreEmptyCells;
            InCellDropDown = aInCellDropDown;
            ExplicitList = aExplicitList;
            ShowErrorBox = aShowErrorBox;
            ErrorBoxCaption = aErrorBoxCaption;
            ErrorBoxText = aErrorBoxText;
            ShowInputBox = aShowInputBox;
            InputBoxCaption = aInputBoxCaption;
            InputBoxText = aInputBoxText;
            ErrorIcon = aErrorIcon;
            ImeMode = TDataValidationImeMode.NoControl;
        }

        public TDataValidationDataType ValidationType
        {
            get { return validationType; }
            set { validationType = value; }
        }

        public TDataValidationConditionType Condition
        {
            get { return condition; }
            set { condition = value; }
        }

        public string FirstFormula
        {
            get { return firstFormula; }
            set { firstFormula = value; }
        }

        public string SecondFormula
        {
            get { return secondFormula; }
            set { secondFormula = value; }
        }

        public bool IgnoreEmptyCells
        {
            get { return ignoreEmptyCells; }
            set { ignoreEmptyCells = value; }
        }

        public bool InCellDropDown
        {
            get { return inCellDropDown; }
            set { inCellDropDown = value; }
        }

        public bool ExplicitList
        {
            get { return explicitList; }
            set { explicitList = value; }
        }

        public bool ShowErrorBox
        {
            get { return showErrorBox; }
            set { showErrorBox = value; }
        }

        public string ErrorBoxCaption
        {
            get { return errorBoxCaption; }
            set { errorBoxCaption = value; }
        }

        public string ErrorBoxText
        {
            get { return errorBoxText; }
            set { errorBoxText = value; }
        }

        public bool ShowInputBox
        {
            get { return showInputBox; }
            set { showInputBox = value; }
        }

        public string InputBoxCaption
        {
            get { return inputBoxCaption; }
            set { inputBoxCaption = value; }
        }

        public string InputBoxText
        {
            get { return inputBoxText; }
            set { inputBoxText = value; }
        }

        public TDataValidationIcon ErrorIcon
        {
            get { return errorIcon; }
            set { errorIcon = value; }
        }

        public TDataValidationImeMode ImeMode
        {
            get { return imeMode; }
            set { imeMode = value; }
        }

        static int CompareStart(string first, string second, int maxLength)
        {
            // Compares at most maxLength leading characters under the invariant culture. If either
            // string is null or empty, the full strings are compared instead, and null sorts
            // before any string. Example: two error texts that agree in their first 225 characters
            // and differ later compare as equal.
            if (first == null || second == null || first.Length == 0 || second.Length == 0) { return string.Compare(first, second, StringComparison.InvariantCulture); }
            return string.Compare(first, 0, second, 0, maxLength, StringComparison.InvariantCulture);
        }

        public int CompareTo(object obj)
        {
            // A null argument or one that is not a TDataValidationInfo gives -1. Otherwise the
            // fields are compared in a fixed order, and the first non-zero result is returned.
            TDataValidationInfo o2 = obj as TDataValidationInfo;
            if (o2 == null) return -1;
            int i = validationType.CompareTo(o2.validationType);
            if (i != 0) return i;

            i = condition.CompareTo(o2.condition);
            if (i != 0) return i;

            i = errorIcon.CompareTo(o2.errorIcon);
            if (i != 0) return i;

            i = imeMode.CompareTo(o2.imeMode);
            if (i != 0) return i;

            // Formulas use String.Compare without a culture argument, so this step follows the
            // current culture and compares the whole strings, unlike the captions and texts below.
            i = String.Compare(firstFormula, o2.firstFormula);
            if (i != 0) return i;

            i = String.Compare(secondFormula, o2.secondFormula);
            if (i != 0) return i;

            i = ignoreEmptyCells.CompareTo(o2.ignoreEmptyCells);
            if (i != 0) return i;

            i = inCellDropDown.CompareTo(o2.inCellDropDown);
            if (i != 0) return i;

            i = explicitList.CompareTo(o2.explicitList);
            if (i != 0) return i;

            i = showErrorBox.CompareTo(o2.showErrorBox);
            if (i != 0) return i;

            // Captions are compared on their first 32 characters and texts on 225 or 255, so
            // differences past those points do not make two rules different.
            i = CompareStart(errorBoxCaption, o2.errorBoxCaption, 32);
            if (i != 0) return i;

            i = CompareStart(errorBoxText, o2.errorBoxText, 225);
            if (i != 0) return i;

            i = showInputBox.CompareTo(o2.showInputBox);
            if (i != 0) return i;

            i = CompareStart(inputBoxCaption, o2.inputBoxCaption, 32);
            if (i != 0) return i;

            i = CompareStart(inputBoxText, o2.inputBoxText, 255);
            if (i != 0) return i;

            return i;
        }

        public override bool Equals(object obj)
        {
            // Inherits the prefix rules of CompareTo, so two rules whose texts differ only past
            // the compared length are Equal.
            return (CompareTo(obj) == 0);
        }

        public static bool operator ==(TDataValidationInfo o1, TDataValidationInfo o2)
        {
            // Two null references are equal, and a null is never equal to a non-null.
            if ((object)o1 == null) return (object)o2 == null;
            return o1.Equals(o2);
        }

        public static bool operator !=(TDataValidationInfo o1, TDataValidationInfo o2)
        {
            if ((object)o1 == null) return (object)o2 != null;
            return !o1.Equals(o2);
        }

        public static bool operator >(TDataValidationInfo o1, TDataValidationInfo o2)
        {
            if ((object)o1 == null) { return ((object)o2 == null) ? false : true; }
            if ((object)o2 == null) { return true; }
            return o1.CompareTo(o2) > 0;
        }

        public static bool operator <(TDataValidationInfo o1, TDataValidationInfo o2)
        {
            if ((object)o1 == null) { return ((object)o2 != null) || true; }
            if ((object)o2 == null) { return false; }
            return o1.CompareTo(o2) < 0;
        }

        public override int GetHashCode()
        {            
            // Hashes only the enum and bool fields, all of which take part in CompareTo, so any
            // two instances that compare equal also hash equally. Rules that differ only in
            // formulas or texts share a hash.
            return HashCombiner.HashObjects(new object[] { validationType, condition, errorIcon, imeMode, ignoreEmptyCells, inCellDropDown, explicitList, showErrorBox, showInputBox });
        }
    }
}

namespace Support
{
    /// <summary>
    /// Static methods used to simplify some code.
    /// </summary>
    internal static class SystemUtils
    {
        public static bool IsMono()
        {
            // Detects the Mono runtime by whether a type named Mono.Runtime can be found;
            // Type.GetType returns null when it cannot.
            return (Type.GetType("Mono.Runtime") != null);
        }

        internal static bool BytesEqual(byte[] first, byte[] second)
        {
            // A null array equals another null or an empty array, so BytesEqual(null, new byte[0])
            // is true. Otherwise the lengths and every byte must match.
            if (first == null)
            {
                if (second == null || second.Length == 0) return true;
                return false;
            }
            if (second == null)
            {
                if (first.Length == 0) return true;
                return false;
            }

            if (first.Length != second.Length) return false;

            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i]) return false;
            }

            return true;
        }

        internal static bool BytesEqualFrom(byte[] first, byte[] second, int secondStart)
        {
            // Checks that first appears in second starting at secondStart. No bounds are tested,
            // so second must hold at least secondStart + first.Length bytes, or the indexing
            // throws IndexOutOfRangeException.
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i + secondStart]) return false;
            }

            return true;
        }

        internal static bool BytesEqualRange(byte[] first, int firstStart, byte[] second, int secondStart, int count)
        {
            // Returns false instead of reading past either array when a range runs beyond its end;
            // for example, firstStart 3 with count 5 on a 6-byte array.
            if (firstStart + count > first.Length) return false;
            if (secondStart + count > second.Length) return false;

            for (int i = 0; i < count; i++)
            {
                if (first[i + firstStart] != second[i + secondStart]) return false;
            }

            return true;
        }

        internal static int CompareObjects(IComparable first, IComparable second)
        {
            // Null sorts before any non-null value, and two nulls compare equal; otherwise the
            // first value's CompareTo decides.
            if (object.ReferenceEquals(first, null))
            {
                if (object.ReferenceEquals(second, null)) return 0;
                return -1;
            }
            if (object.ReferenceEquals(second, null)) return 1;
            return first.CompareTo(second);
        }

        internal static int CompareGenericArrays<T>(T[] first, T[] second) where T : IComparable
        {
            // Arrays are ordered by length first, so a shorter array always sorts first whatever
            // its contents; for example, {9} sorts before {1, 2}. Equal-length arrays are compared
            // element by element, where a null in first matches a null in second and sorts before
            // a non-null one.
            if (first == null)
            {
                if (second == null) return 0;
                return -1;
            }
            if (second == null) return 1;

            int thiscount = first.Length;
            int res = thiscount.CompareTo(second.Length);
            if (res != 0) return res;

            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] == null)
                {
                    if (second[i] != null) return -1;
                }
                else
                {
                    res = first[i].CompareTo(second[i]);
                    if (res != 0) return res;
                }
            }

            return 0;
        }

        internal static int CompareIntArrays(int[] first, int[] second)
        {
            // Same ordering as CompareGenericArrays for int arrays: null first, then shorter
            // first, then the first differing element.
            if (first == null)
            {
                if (second == null) return 0;
                return -1;
            }
            if (second == null) return 1;

            int thiscount = first.Length;
            int res = thiscount.CompareTo(second.Length);
            if (res != 0) return res;

            for (int i = 0; i < first.Length; i++)
            {
                res = first[i].CompareTo(second[i]);
                if (res != 0) return res;
            }

            return 0;
        }

        internal static int CompareByteArrays(byte[] first, byte[] second)
        {
            // Same ordering for byte arrays: null first, then shorter first, then the first
            // differing byte.
            if (first == null)
            {
                if (second == null) return 0;
                return -1;
            }
            if (second == null) return 1;

            int thiscount = first.Length;
            int res = thiscount.CompareTo(second.Length);
            if (res != 0) return res;

            for (int i = 0; i < first.Length; i++)
            {
                res = first[i].CompareTo(second[i]);
                if (res != 0) return res;
            }

            return 0;
        }

        internal static int CompareDoubleArrays(double[] first, double[] second)
        {
            // Same ordering for double arrays. double.CompareTo places NaN before every number, so
            // an array holding NaN where the other holds a number sorts first.
            if (first == null)
            {
                if (second == null) return 0;
                return -1;
            }
            if (second == null) return 1;

            int thiscount = first.Length;
            int res = thiscount.CompareTo(second.Length);
            if (res != 0) return res;

            for (int i = 0; i < first.Length; i++)
            {
                res = first[i].CompareTo(second[i]);
                if (res != 0) return res;
            }

            return 0;
        }

        internal static bool CanDemandUnmanagedCode()
        {
            // Demand throws SecurityException when the calling code lacks the unmanaged-code
            // permission, and that is turned into false.
            try
            {
                new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode).Demand();
                return true;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
        }

        internal static void DeleteFileIfExists(string file)
        {
            // A null path is ignored, and File.Delete does not fail for a missing file. An
            // IOException, such as a file still open elsewhere, is swallowed, while any other
            // exception propagates.
            try
            {
                if (file != null)
                {
                    System.IO.File.Delete(file);
                }
            }
            catch (System.IO.IOException)
            {
            }
        }
    }
}
