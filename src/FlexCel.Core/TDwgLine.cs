using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

namespace FlexCel.Core
{
    /// <summary>
    /// Contains OfficeArt Shape options, like algorithm, textRotation, fillColor, etc.
    /// </summary>
    public class TShapeOptionList: ICloneable, System.Collections.IEnumerable, IEnumerable<TShapeOption>
    {
        /// <summary>
        /// Gets the given option.
        /// </summary>
        /// <returns>The value stored for the option, or null if the option is not in the list.</returns>
        /// <param name="key">The option to return.</param>
        public object this[TShapeOption key]
        {
            get
            {
                object ret = null;
                // TryGetValue leaves ret null on a miss. An absent key and a stored null therefore
                // read the same.
                dict.TryGetValue(key, out ret);
                return ret;
            }
        }

        internal void Add(TShapeOption key, object value)
        {
            // Overwrites any earlier value for the key instead of throwing, as Dictionary.Add
            // would.
            dict[key] = value;
        }

        internal static bool IsRtfText(TShapeOption key)
        {
            switch (key)
            {
                // Only gtextRTF is decoded as ASCII by AsUnicodeString.
                case TShapeOption.gtextRTF: return true;
            }
            return false;
        }

        internal static bool IsEquationXml(TShapeOption key)
        {
            switch (key)
            {
                // Only wzEquationXML is decoded as UTF-8 by AsUnicodeString.
                case TShapeOption.wzEquationXML: return true;
            }
            return false;
        }

        /// <summary>
        /// As long.
        /// </summary>
        /// <returns>A Long number. Default if Option is not in the collection or it is not a long number.</returns>
        public long AsLong(TShapeOption key, long Default)
        {
            object ret = this[key];
            // Only a boxed long is accepted. An int, a byte[] or any other stored type yields
            // Default.
            if (ret == null || !(ret is long)) return Default;

            return (long)ret;
        }

        internal void SetLong(TShapeOption key, long value, long Default)
        {
            // A value equal to Default is not stored, and any existing entry is removed. A later
            // read then returns whatever Default that reader passes.
            if (value == Default)
            {
                if (dict.ContainsKey(key)) dict.Remove(key);
                return;
            }


            dict[key] = value;
        }

        /// <summary>
        /// As long.
        /// </summary>
        /// <returns>A Long positive or negative number.  Default if Option is not in the collection or it is not a long number.</returns>
        public long AsSignedLong(TShapeOption key, long Default)
        {
            // The cast keeps the low 32 bits as a signed int before widening back to long. For
            // example, 0xFFFFFFFF becomes -1. Default goes through the same cast.
            return (int)AsLong(key, Default);
        }

        /// <summary>
        /// As Single
        /// </summary>
        /// <returns>A Float number in the range -32768 to 32767.  Default if Option is not in the collection or it is not a long number.</returns>
        public float As1616(TShapeOption key, float Default)
        {
            object ret = this[key];
            if (ret == null || !(ret is long)) return Default;

            // Values are stored as 16.16 fixed point. Only boxed longs are decoded; anything else
            // yields Default.
            return FromFixed1616((long)ret);
        }

        internal static float FromFixed1616(long value)
        {
            // The high 16 bits are the signed whole part and the low 16 bits the fraction in
            // 1/65536 steps. For example, 0x00018000 gives 1 + 0x8000/0x10000 = 1.5. 0xFFFF8000
            // gives (short)0xFFFF = -1, plus 0.5, which is -0.5.
            return (short)(value >> 16) + ((value & 0xffff) / (float)0x10000);
        }

        internal void SetFixed1616(TShapeOption key, double value, float Default)
        {
            // value is compared with the float Default widened to double. When they match, the
            // entry is removed, as in SetLong.
            if (value == Default)
            {
                if (dict.ContainsKey(key)) dict.Remove(key);
                return;
            }

            // Floor, not truncation, keeps the fraction non-negative to match FromFixed1616. For
            // example, -0.5 gives whole -1 and fraction 0.5, stored as (-1 << 16) + 0x8000 =
            // -32768, which decodes back to -0.5.
            double whole = Math.Floor(value);
            long l = ((long)whole) << 16;
            // The mask keeps only the 16 fraction bits.
            l += (0xffff &((long)((value - whole) * 0x10000)));
            dict[key] = l;
        }

        /// <summary>
        /// As Boolean
        /// </summary>
        /// <remarks>PositionInSet should be 0 to 14 or any other number that does not match a bool OfficeArtFModpopBoolOption</remarks>
        public bool AsBool(TShapeOption key, bool Default, int PositionInSet)
        {
            object ret = this[key];
            if (ret == null || !(ret is long)) return Default;

            long l = (long)ret;
            // Bit 16 + PositionInSet says whether the flag is set at all. When that bit is clear,
            // the value bit is ignored and Default is returned. For example, PositionInSet 2 tests
            // 0x40000, then 0x4. Positions 0 to 14 keep both int masks positive.
            if ((l & (1 << (16 + PositionInSet))) == 0) return Default;
            return (l & (1 << PositionInSet)) != 0;
        }

        /// <summary>
        /// As unicode string
        /// </summary>
        public string AsUnicodeString(TShapeOption key, string Default)
        {

            // Only byte[] values are decoded; any other stored type yields Default.
            byte[] value = this[key] as byte[];
            if (value == null) return Default;
            string ret;
            if (IsRtfText(key))
            {
                ret = Encoding.ASCII.GetString(value, 0, value.Length);
            }
            else if (IsEquationXml(key))
            {
                ret = Encoding.UTF8.GetString(value, 0, value.Length);
            }
            else
            {

                ret = Encoding.Unicode.GetString(value, 0, value.Length);
            }

            // Trailing NUL characters are trimmed. An empty or all-NUL buffer gives an empty
            // string, because i ends at -1.
            int i = ret.Length - 1;
            for (; i >= 0 && ret[i] == 0; i--)
            {
            }
            return ret.Substring(0, i + 1);
        }

        /// <summary>
        /// As hyperlink
        /// </summary>
        public THyperLink AsHyperLink(TShapeOption key, THyperLink Default)
        {


            byte[] value = this[key] as byte[];
            if (value == null) return Default;

            // The reader is given the stored bytes placed after 8 zero bytes and reads from offset
            // 0.
            byte[] hlp = new byte[value.Length + 8];

            Buffer.BlockCopy(value, 0, hlp, 8, value.Length);
            XlsRecords.HyperLinkReader data = XlsRecords.HyperLinkReader.Read(0, hlp);

            THyperLink hl = data.GetHyperLink();
            return hl;
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
        	TShapeOptionList props = obj as TShapeOptionList;
            if (props == null) return false;

            // With equal counts, finding every key of this list in the other with an equal value
            // means the key sets are identical.
            if (props.dict.Count != dict.Count) return false;

            foreach (TShapeOption prop in dict.Keys)
            {
            	object val = dict[prop];
                object objB;
                if (!props.dict.TryGetValue(prop, out objB)) return false;
                if (!object.Equals(val, objB)) return false;
            }

            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal IEnumerable<TShapeOption> OptionKeys
        {
            get { return dict.Keys; }
        }

        #region IEnumerable<TShapeOption> Members

        IEnumerator<TShapeOption> IEnumerable<TShapeOption>.GetEnumerator()
        {
            return dict.Keys.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator over the stored options.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return dict.Keys.GetEnumerator();
        }

        #endregion

        private Dictionary<TShapeOption, object> dict = new Dictionary<TShapeOption, object>();

        #region ICloneable Members

        /// <summary>
        /// Creates a new Equal TShapeOptionList instance.
        /// </summary>
        public object Clone()
        {
            TShapeOptionList ret = new TShapeOptionList();

            foreach (TShapeOption p in dict.Keys)
            {
                // Arrays implement ICloneable, so byte[] values get their own copy in the clone.
                // Other values, such as boxed longs, are shared.
                ICloneable ic = dict[p] as ICloneable;
                if (ic != null)
                {
                    ret.Add(p, ic.Clone());
                }
                else
                {
                    ret.Add(p, dict[p]);
                }
            }

            return ret;
        }

        #endregion
    }


    /// <summary>
    /// Fill for an Escher shape.
    /// </summary>
    /// <remarks>A fill either is set to no fill, or has a fill style. The fill style can be obtained for FillStyle in this class, or you can call
    /// GetFill to get it from a stock style.</remarks>
    public class TShapeFill
    {
        /// <summary>
        /// Either an explicit fillStyle is used, or the fill is resolved from the theme through
        /// themeColor, lineReference and fillRef.
        /// </summary>
        private bool hasFill;
        private TFillStyle fillStyle;
        private TDrawingColor? themeColor;
        private TFormattingType lineReference;
        private bool fillRef;

        /// <summary>
        /// Constructs a new TShapeFill.
        /// </summary>
        /// <param name="aHasFill">If true, this shape has a fill style; otherwise it is set to no fill.</param>
        /// <param name="aFillStyle">The fill style for this shape.</param>
        public TShapeFill(bool aHasFill, TFillStyle aFillStyle)
        {
            // This constructor leaves themeColor null, so a null fillStyle resolves to TNoFill.
            fillStyle = aFillStyle;
            hasFill = aHasFill;
        }

        internal TShapeFill(TFillStyle aFillStyle, bool aHasFill, TFormattingType aLineReference, TDrawingColor aThemeColor, bool aFillRef)
            : this(aHasFill, aFillStyle)
        {
            lineReference = aLineReference;
            themeColor = aThemeColor;
            fillRef = aFillRef;
        }

        /// <summary>
        /// Clones this object.
        /// </summary>
        public TShapeFill Clone()
        {
            // Shallow copy: fillStyle and the theme settings are shared with the clone.
            return (TShapeFill)MemberwiseClone();
        }

        /// <summary>
        /// If true, this shape has a fill style; otherwise it is set to no fill.
        /// </summary>
        public bool HasFill
        {
            get { return hasFill; }
            set { hasFill = value; }
        }

        /// <summary>
        /// Returns the fill style for this shape.
        /// </summary>
        public TFillStyle GetFill(IFlexCelPalette aPalette)
        {
            // An explicit fill style wins, and the palette is only used when it is null.
            if (fillStyle != null) return fillStyle;

            TThemeFormatScheme sc = aPalette.GetThemeNoClone().Elements.FormatScheme;
            TFillStyleList fillStyles = sc.FillStyleList;
            // UseThemeBk switches to the theme's background fill list.
            if (fillRef)
            {
                fillStyles = sc.BkFillStyleList;
            }

            return ResolveFillStyle(aPalette, fillStyles);
        }

        internal TFillStyle ResolveFillStyle(IFlexCelPalette aPalette, TFillStyleList fillStyles)
        {
            // Without a theme color the result is no fill, whatever ThemeStyle holds.
            if (themeColor == null) return new TNoFill();
            // An index past the theme list falls back to a default fill built for that index and
            // tinted with the theme color.
            if (lineReference >= (TFormattingType)fillStyles.Count) return TFillStyleList.CreateDefaultFill((int)lineReference).ResolveWithColor(themeColor.Value);

            return fillStyles.GetRealFillStyle(lineReference, themeColor.Value);
        }

        /// <summary>
        /// Returns the fill style for this shape.
        /// </summary>
        public TFillStyle FillStyle
        {
            get { return fillStyle; }
            set { fillStyle = value; }
        }


        /// <summary>
        /// The theme color used for the fill of this shape.
        /// </summary>
        public TDrawingColor? ThemeColor
        {
            get { return themeColor; }
            set { themeColor = value; }
        }

        /// <summary>
        /// The index of the fill style defined for this shape in FormatScheme.FillStyles
        /// </summary>
        public TFormattingType ThemeStyle
        {
            get { return lineReference; }
            set { lineReference = value; }
        }

        /// <summary>
        /// If true, the theme is taken from the background theme.
        /// </summary>
        public bool UseThemeBk
        {
            get { return fillRef; }
            set { fillRef = value; }
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
        	TShapeFill objB = obj as TShapeFill;
            if (objB == null) return false;

            // Uses the same five fields as GetHashCode, so equal fills hash alike.
            return
                this.hasFill == objB.hasFill &&
                Object.Equals(this.fillStyle, objB.fillStyle) &&
                Object.Equals(this.themeColor, objB.themeColor) &&
                Object.Equals(this.lineReference, objB.lineReference) &&
                Object.Equals(this.fillRef, objB.fillRef);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return Support.HashCombiner.HashObjects(this.HasFill, this.fillStyle, this.themeColor,
                   this.lineReference, this.fillRef);
        }

        /// <summary>
        /// Returns 0 without a fill, else style index + 1, so index 0 stays distinct from no fill.
        /// Adding 1000 marks the background list. For example, a fill with style 1 from the
        /// background list gives 1002. Without a fill, the background list alone gives 1000.
        /// </summary>
        internal int GetStyleKey()
        {
            int ret = 0;

            if (HasFill)
            {
                ret = (int)lineReference + 1;
            }

            if (UseThemeBk)
            {
                ret += 1000;
            }

            return ret;

        }
    }

    /// <summary>
    /// Line for an Escher shape.
    /// </summary>
    /// <remarks>A line either is set to no Line, or has a Line Style.</remarks>
    public class TShapeLine
    {
        private bool hasLine;
        private TLineStyle lineStyle;
        private TDrawingColor? themeColor;
        private TFormattingType lineReference;
        /// <summary>
        /// Property predicates are created on first use and cached for all instances. Two threads
        /// racing only build the same delegate twice.
        /// </summary>
        private static Func<TLineStyle, bool> HasWidth;
        private static Func<TLineStyle, bool> HasDashing;
        private static Func<TLineStyle, bool> HasJoin;
        private static Func<TLineStyle, bool> HasHeadArrow;
        private static Func<TLineStyle, bool> HasTailArrow;



        /// <summary>
        /// Constructs a new TShapeLine with a solid black line.
        /// </summary>
        public TShapeLine()
        {
            // The default is a visible solid black line with no theme color.
            lineStyle = new TLineStyle(new TSolidFill(Color.Black));
            hasLine = true;
        }


        /// <summary>
        /// Constructs a new TShapeLine.
        /// </summary>
        /// <param name="aHasLine">If true, this shape has a Line style; otherwise it is set to no Line.</param>
        /// <param name="aLineStyle">The drawn Line for this shape.</param>
        public TShapeLine(bool aHasLine, TLineStyle aLineStyle) : this(aHasLine, aLineStyle, null, TFormattingType.Subtle)
        {
        }

        /// <summary>
        /// Constructs a new TShapeLine.
        /// </summary>
        /// <param name="aHasLine">If true, this shape has a Line style; otherwise it is set to no Line.</param>
        /// <param name="aLineStyle">The drawn Line for this shape.</param>
        /// <param name="aThemeColor">The theme color for the line.</param>
        /// <param name="aThemeStyle">The theme line style for the line.</param>
        public TShapeLine(bool aHasLine, TLineStyle aLineStyle, TDrawingColor? aThemeColor, TFormattingType aThemeStyle)
        {
            hasLine = aHasLine;
            lineStyle = aLineStyle;
            themeColor = aThemeColor;
            lineReference = aThemeStyle;
        }

        /// <summary>
        /// Clones this object.
        /// </summary>
        public TShapeLine Clone()
        {
            // The line style is copied through its own Clone, so the clone can be changed without
            // touching this line.
            TLineStyle ls = lineStyle == null ? null : lineStyle.Clone();

            return new TShapeLine(hasLine, ls, themeColor, lineReference);
        }


        /// <summary>
        /// If true, this shape has a Line style; otherwise it is set to no Line.
        /// </summary>
        public bool HasLine
        {
            get { return hasLine; }
            set { hasLine = value; }
        }

        /// <summary>
        /// The line style, if any, of this shape.
        /// </summary>
        public TLineStyle LineStyle
        {
            get { return lineStyle; }
            set { lineStyle = value; }
        }

        /// <summary>
        /// The index of the line style for this shape in FormatScheme.LineStyles.
        /// </summary>
        public TFormattingType ThemeStyle
        {
            get { return lineReference; }
            set { lineReference = value; }
        }

        /// <summary>
        /// The theme color used for the line of this shape.
        /// </summary>
        public TDrawingColor? ThemeColor
        {
            get { return themeColor; }
            set { themeColor = value; }
        }

        /// <summary>
        /// Gets the fill pattern of the lines.
        /// </summary>
        public TFillStyle GetLineFill(IFlexCelPalette aPalette)
        {
            // An explicit line fill wins; the theme line list is used only when it is missing.
            if (this.LineStyle != null && this.LineStyle.Fill != null) return this.LineStyle.Fill;

            TThemeFormatScheme sc = aPalette.GetThemeNoClone().Elements.FormatScheme;
            TLineStyleList lineStyles = sc.LineStyleList;

            return GetFill(aPalette, lineStyles);
        }

        internal TFillStyle GetFill(IFlexCelPalette aPalette, TLineStyleList lineStyles)
        {
            // Without a theme color, null is returned rather than a TNoFill.
            if (themeColor == null) return null;
            // An index past the theme list falls back to a default line style built for that
            // index, with its fill tinted by the theme color.
            if (lineReference >= (TFormattingType)lineStyles.Count) return TLineStyleList.CreateDefault((int)lineReference).Fill.ResolveWithColor((TDrawingColor)themeColor);

            return lineStyles.GetRealFillStyle(lineReference, (TDrawingColor)themeColor);
        }

        private TLineStyle GetLineProp(IFlexCelPalette aPalette, Func<TLineStyle, bool> aHasProp)
        {
            // A property comes from the shape's own style only when that style sets it. Otherwise
            // it comes from the theme style at ThemeStyle, or from a default style for that index
            // when the list is shorter. The result is null when neither sets it.
            if (this.LineStyle != null && aHasProp(LineStyle)) return LineStyle;

            TThemeFormatScheme sc = aPalette.GetThemeNoClone().Elements.FormatScheme;
            TLineStyleList lineStyles = sc.LineStyleList;

            TLineStyle style;
            if (lineReference >= (TFormattingType)lineStyles.Count) style = TLineStyleList.CreateDefault((int)lineReference);
            else style = lineStyles[lineReference];

            return aHasProp(style) ? style : null;
        }


        /// <summary>
        /// Returns the width, in twips, for the line in this shape.
        /// </summary>
        public int GetWidth(IFlexCelPalette aPalette)
        {
            if (HasWidth == null) HasWidth = delegate(TLineStyle obj){ return obj.Width != null; }; 
            TLineStyle ret = GetLineProp(aPalette, HasWidth);
            // Falls back to 0 when neither the shape nor the theme sets a width.
            if (ret != null) return ret.Width.Value;
            return 0;
        }

        /// <summary>
        /// Returns how line in this shape is dashed or patterned.
        /// </summary>
        public TLineDashing GetDashing(IFlexCelPalette aPalette)
        {
            if (HasDashing == null) HasDashing = delegate(TLineStyle obj) { return obj.Dashing != null; };
            TLineStyle ret =  GetLineProp(aPalette, HasDashing);
            if (ret != null) return ret.Dashing.Value;
            // Falls back to Solid when neither the shape nor the theme sets dashing.
            return TLineDashing.Solid;
        }

        /// <summary>
        /// Returns the the joint type between two Lane segments if there is more than one line for the shape.
        /// </summary>
        public TLineJoin GetJoin(IFlexCelPalette aPalette)
        {
            if (HasJoin == null) HasJoin = delegate(TLineStyle obj) { return obj.Join != null; };
            TLineStyle ret = GetLineProp(aPalette, HasJoin);
            if (ret != null) return ret.Join.Value;
            // Falls back to Miter when neither the shape nor the theme sets a join.
            return TLineJoin.Miter;
        }

        /// <summary>
        /// Gets the arrowhead formatting at the head of a line.
        /// </summary>
        public TLineArrow GetHeadArrow(IFlexCelPalette aPalette)
        {
            if (HasHeadArrow == null) HasHeadArrow = delegate(TLineStyle obj) { return obj.HeadArrow != null; };
            TLineStyle ret = GetLineProp(aPalette, HasHeadArrow);
            if (ret != null) return ret.HeadArrow.Value;
            return TLineArrow.None;
        }

        /// <summary>
        /// Gets the arrowhead formatting at the tail of a line.
        /// </summary>
        public TLineArrow GetTailArrow(IFlexCelPalette aPalette)
        {
            if (HasTailArrow == null) HasTailArrow = delegate(TLineStyle obj) { return obj.TailArrow != null; };
            TLineStyle ret = GetLineProp(aPalette, HasTailArrow);
            if (ret != null) return ret.TailArrow.Value;
            return TLineArrow.None;
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
        	TShapeLine objB = obj as TShapeLine;
            if (objB == null) return false;

            // themeColor uses the lifted == operator, so two null colors are equal and a null
            // never equals a set color.
            return
                this.hasLine == objB.hasLine &&
                Object.Equals(this.lineStyle, objB.lineStyle) &&
                this.themeColor == objB.themeColor &&
                this.lineReference.Equals(objB.lineReference);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return Support.HashCombiner.HashObjects(this.HasLine, this.lineStyle, this.themeColor,
                    this.lineReference);
        }

        /// <summary>
        /// Returns 0 without a line, else style index + 1, so index 0 stays distinct from no line.
        /// For example, style index 2 gives 3.
        /// </summary>
        internal int GetLineStyleKey()
        {
            int ret = 0;

            if (HasLine)
            {
                ret = (int)ThemeStyle + 1;
            }

            return ret;

        }
    }

    /// <summary>
    /// Font for an Escher shape.
    /// </summary>
    public class TShapeFont
    {
        TFontScheme themeScheme;
        TDrawingColor themeColor;

        /// <summary>
        /// Constructs a new TShapeFont.
        /// </summary>
        /// <param name="aThemeScheme">Defines which font to use.</param>
        /// <param name="aThemeColor">The fill color of the font.</param>
        public TShapeFont(TFontScheme aThemeScheme, TDrawingColor aThemeColor)
        {
            ThemeScheme = aThemeScheme;
            ThemeColor = aThemeColor;
        }

        /// <summary>
        /// Defines which font to use.
        /// </summary>
        public TFontScheme ThemeScheme
        {
            get { return themeScheme; }
            set { themeScheme = value; }
        }


        /// <summary>
        /// Defines the fill color of the font for this shape.
        /// </summary>
        public TDrawingColor ThemeColor
        {
            get { return themeColor; }
            set { themeColor = value; }
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            TShapeFont other = obj as TShapeFont;
            if (other == null) return false;

            // Both scheme and color must match. GetHashCode combines the same two values.
            if (this.ThemeScheme != other.ThemeScheme) return false;
            if (this.ThemeColor != other.ThemeColor) return false;

            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return Support.HashCombiner.HashObjects(this.ThemeScheme, this.ThemeColor);
        }

        /// <summary>
        /// Clones the object.
        /// </summary>
        public TShapeFont Clone()
        {
            return new TShapeFont(this.ThemeScheme, this.ThemeColor);
        }
    }

    /// <summary>
    /// Effects for an Escher shape.
    /// </summary>
    public class TShapeEffects
    {
        TFormattingType themeStyle;
        TDrawingColor themeColor;

        /// <summary>
        /// Constructs a new TShapeEffects.
        /// </summary>
        /// <param name="aThemeStyle">Defines which effect to use.</param>
        /// <param name="aThemeColor">The color of the effect.</param>
        public TShapeEffects(TFormattingType aThemeStyle, TDrawingColor aThemeColor)
        {
            ThemeStyle = aThemeStyle;
            ThemeColor = aThemeColor;
        }

        /// <summary>
        /// Defines which effect to use.
        /// </summary>
        public TFormattingType ThemeStyle
        {
            get { return themeStyle; }
            set { themeStyle = value; }
        }


        /// <summary>
        /// Defines the color of the effect for this shape.
        /// </summary>
        public TDrawingColor ThemeColor
        {
            get { return themeColor; }
            set { themeColor = value; }
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            TShapeEffects other = obj as TShapeEffects;
            if (other == null) return false;

            // Both style and color must match. GetHashCode combines the same two values.
            if (this.ThemeStyle != other.ThemeStyle) return false;
            if (this.ThemeColor != other.ThemeColor) return false;

            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return Support.HashCombiner.HashObjects(this.ThemeStyle, this.ThemeColor);
        }

        /// <summary>
        /// Clones the object.
        /// </summary>
        public TShapeEffects Clone()
        {
            return new TShapeEffects(this.ThemeStyle, this.ThemeColor);
        }
    }


    /// <summary>
    /// Defines an Arrowhead formatting a header or tail of a line.
    /// </summary>
    public struct TLineArrow : IComparable, IComparable<TLineArrow>
    {
        private readonly TArrowStyle arrowStyle;
        private readonly TArrowLen arrowLen;
        private readonly TArrowWidth arrowWidth;

        internal TLineArrow(TArrowStyle aArrowStyle, TArrowLen aArrowLen, TArrowWidth aArrowWidth)
        {
            arrowStyle = aArrowStyle;
            arrowLen = aArrowLen;
            arrowWidth = aArrowWidth;
        }

        /// <summary>
        /// Defines the type of arrow for the arrow head.
        /// </summary>
        public TArrowStyle Style { get { return arrowStyle; } }

        /// <summary>
        /// Defines the length of the arrow head.
        /// </summary>
        public TArrowLen Len { get { return arrowLen; } }

        /// <summary>
        /// The width of the arrow head.
        /// </summary>
        public TArrowWidth Width { get { return arrowWidth; } }

        /// <summary>
        /// None uses Medium length and width. An arrow with style None but other sizes does not
        /// compare equal to None.
        /// </summary>
        private static readonly TLineArrow none = new TLineArrow(TArrowStyle.None, TArrowLen.Medium, TArrowWidth.Medium);
        /// <summary>
        /// An empty arrow (a regular line).
        /// </summary>
        public static TLineArrow None { get { return none; } }

        #region IComparable<TLineArrow> Members

        /// <summary>
        /// Compares this object to another object.
        /// </summary>
        public int CompareTo(TLineArrow obj)
        {
            // Order is style, then length, then width, each by its enum value.
            int ret = Style.CompareTo(obj.Style);
            if (ret != 0) return ret;

            ret = Len.CompareTo(obj.Len);
            if (ret != 0) return ret;

            ret = Width.CompareTo(obj.Width);
            if (ret != 0) return ret;

            return 0;

        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Compares this object to another object.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Null or any other type sorts before this arrow.
            if (!(obj is TLineArrow)) return -1;
            return ((TLineArrow)this).CompareTo((TLineArrow)obj);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return Support.HashCombiner.HashObjects(this.Style, this.Len, this.Width);
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is TLineArrow)) return false;
            return ((TLineArrow)this).CompareTo((TLineArrow)obj) == 0;
        }

        /// <summary>
        /// Equals
        /// </summary>
        public static bool operator ==(TLineArrow f1, TLineArrow f2)
        {
            // TLineArrow is a struct, so the operators can call CompareTo directly without a null
            // check.
            return f1.CompareTo(f2) == 0;
        }

        /// <summary>
        /// Equals
        /// </summary>
        public static bool operator !=(TLineArrow f1, TLineArrow f2)
        {
            return f1.CompareTo(f2) != 0;
        }

        /// <summary>
        /// Greater than
        /// </summary>
        public static bool operator >(TLineArrow o1, TLineArrow o2)
        {
            return o1.CompareTo(o2) > 0;
        }

        /// <summary>
        /// Less than
        /// </summary>
        public static bool operator <(TLineArrow o1, TLineArrow o2)
        {
            return o1.CompareTo(o2) < 0;
        }

        #endregion
    }
}
