using System;
using System.Drawing;
using Support;


namespace FlexCel.Core
{
    /// <summary>
    /// Defines formatting that applies to a text run.
    /// </summary>
    public struct TDrawingTextProperties: IComparable
    {
        private readonly TFillStyle fFill;
        private readonly TLineStyle fLine;
        private readonly TEffectProperties fEffects;
        private readonly TDrawingColor? fHighlight;
        private readonly TDrawingUnderline fUnderline;
        private readonly TThemeTextFont? fLatin;
        private readonly TThemeTextFont? fEastAssian;
        private readonly TThemeTextFont? fComplexScript;
        private readonly TThemeTextFont? fSymbol;
        private readonly TDrawingHyperlink fHyperlinkClick;
        private readonly TDrawingHyperlink fHyperlinkMouseOver;
        private readonly bool fRightToLeft;
        private readonly TDrawingTextAttributes fAttributes;

        /// <summary>
        /// Default struct value: every reference and nullable field is null and RightToLeft is
        /// false. Fill and Line are therefore null here, not populated styles.
        /// </summary>
        private static readonly TDrawingTextProperties fEmpty = new TDrawingTextProperties();

        /// <summary>
        /// Empty TDrawingTextProperties struct with everything to 0 or false.
        /// </summary>
        public static TDrawingTextProperties Empty
        {
            get
            {
                return fEmpty;
            }
        }

        /// <exclude/>
        public TDrawingTextProperties(TFillStyle aFill, TLineStyle aLine, TEffectProperties aEffects, TDrawingColor? aHighlight, TDrawingUnderline aUnderline,
            TThemeTextFont? aLatin, TThemeTextFont? aEastAssian, TThemeTextFont? aComplexScript, TThemeTextFont? aSymbol, TDrawingHyperlink aHyperlinkClick, 
            TDrawingHyperlink aHyperlinkMouseOver, bool aRightToLeft, TDrawingTextAttributes aAttributes)
        {
            fFill = aFill;
            fLine = aLine;
            fEffects = aEffects;
            fHighlight = aHighlight;
            fUnderline = aUnderline;
            fLatin = aLatin;
            fEastAssian = aEastAssian;
            fComplexScript = aComplexScript;
            fSymbol = aSymbol;
            fHyperlinkClick = aHyperlinkClick;
            fHyperlinkMouseOver = aHyperlinkMouseOver;
            fRightToLeft = aRightToLeft;
            fAttributes = aAttributes;
        }

        /// <summary>
        /// Fill style for the text, or <see cref="TFillStyle.Empty"/>
        /// </summary>
        public TFillStyle Fill { get { return fFill;} }

        /// <summary>
        /// Line style for the text, or <see cref="TLineStyle.Empty"/>
        /// </summary>
        public TLineStyle Line { get { return fLine;} }

        /// <summary>
        /// Effect style for the text, or <see cref="TEffectProperties.Empty"/>
        /// </summary>
        public TEffectProperties Effects { get { return fEffects;} }

        /// <summary>
        /// Highlight formatting.
        /// </summary>
        public TDrawingColor? Highlight { get { return fHighlight;} }

        /// <summary>
        /// Underline formatting.
        /// </summary>
        public TDrawingUnderline Underline { get{return fUnderline;} }

        /// <summary>
        /// Latin font formatting.
        /// </summary>
        public TThemeTextFont? Latin { get { return fLatin;} }

        /// <summary>
        /// East asian font formatting.
        /// </summary>
        public TThemeTextFont? EastAsian { get { return fEastAssian;} }

        /// <summary>
        /// Complex script font formatting.
        /// </summary>
        public TThemeTextFont? ComplexScript { get { return fComplexScript;} }

        /// <summary>
        /// Symbol font formatting.
        /// </summary>
        public TThemeTextFont? Symbol { get { return fSymbol; } }

        /// <summary>
        /// Hyperlink that should be open when the text is clicked.
        /// </summary>
        public TDrawingHyperlink HyperlinkClick { get { return fHyperlinkClick; } }

        /// <summary>
        /// Hyperlink that should be open when the text is hovered.
        /// </summary>
        public TDrawingHyperlink HyperlinkMouseOver { get { return fHyperlinkMouseOver; } }

        /// <summary>
        /// If true will force the paragraph to be right to left.
        /// </summary>
        public bool RightToLeft { get { return fRightToLeft; } }

        /// <summary>
        /// Additional attributes of the text.
        /// </summary>
        public TDrawingTextAttributes Attributes { get { return fAttributes; } }

        #region IComparable Members
        /// <summary>
        /// Compares this structure to another structure.
        /// </summary>
        public int CompareTo(Object obj)
        {
            // Null or any other type sorts before this value. Equals therefore returns false for
            // it.
            if (!(obj is TDrawingTextProperties))
            {
                return -1;
            }

            TDrawingTextProperties op = (TDrawingTextProperties)obj;

            int ret;
            // Fields are compared in declaration order and the first difference decides. Moving a
            // check changes the ordering used by the < and > operators.
            ret = SystemUtils.CompareObjects(fFill, op.fFill);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fLine, op.fLine);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fEffects, op.fEffects);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fHighlight, op.fHighlight);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fUnderline, op.fUnderline);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fLatin, op.fLatin);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fEastAssian, op.fEastAssian);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fComplexScript, op.fComplexScript);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fSymbol, op.fSymbol);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fHyperlinkClick, op.fHyperlinkClick);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fHyperlinkMouseOver, op.fHyperlinkMouseOver);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fRightToLeft, op.fRightToLeft);
            if (ret != 0)
            {
                return ret;
            }

            ret = SystemUtils.CompareObjects(fAttributes, op.fAttributes);
            if (ret != 0)
            {
                return ret;
            }

            return 0;
        }

        /// <summary>
        /// Returns a hash code for this structure.
        /// </summary>
        public override int GetHashCode()
        {
            // Only fFill feeds the hash. Values equal under CompareTo always have equal fFill, so
            // they hash alike. Values that differ only in other fields share a hash code.
            return HashCombiner.HashObjects(new object[] { fFill });
            
        }
		#endregion

        /// <summary>
        /// Determines whether two TDrawingTextProperties are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality means CompareTo returns 0. It follows the same field-by-field rules,
            // including the -1 for objects of another type.
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Compares two TDrawingTextProperties for equality. 
        /// </summary>
        public static bool operator == (TDrawingTextProperties o1, TDrawingTextProperties o2)
        {
            // Object.Equals boxes both structs. Neither box is null, so it ends in the overridden
            // Equals above.
            return Object.Equals(o1, o2);
        }

        /// <summary>
        /// Compares two TDrawingTextProperties for inequality. 
        /// </summary>
        public static bool operator != (TDrawingTextProperties o1, TDrawingTextProperties o2)
        {
            return !Object.Equals(o1, o2);
        }

        /// <summary>
        /// Returns if o1 is less than o2.
        /// </summary>
		public static bool operator < (TDrawingTextProperties o1, TDrawingTextProperties o2)
		{
			// Ordering goes through CompareTo(object), so o2 is boxed on every call.
			return o1.CompareTo(o2) < 0;
		}

		/// <summary>
		/// Returns if o1 is greater than o2.
		/// </summary>
		public static bool operator > (TDrawingTextProperties o1, TDrawingTextProperties o2)
		{
			return o1.CompareTo(o2) > 0;
		}
    }

    /// <summary>
    /// Defines additional formatting attributes for a text run.
    /// </summary>
    public struct TDrawingTextAttributes : IComparable
    {
        private readonly bool fKumimoji;
        private readonly string fLang;
        private readonly string fAltLang;
        private readonly int fSize;
        private readonly bool fBold;
        private readonly bool fItalic;
        private readonly TDrawingUnderlineStyle fUnderline;
        private readonly TDrawingTextStrike fStrike;
        private readonly int fKern;
        private readonly TDrawingTextCapitalization fCapitalization;
        private readonly TDrawingCoordinate fSpacing;
        private readonly bool fNormalizeH;
        private readonly double fBaseline;
        private readonly bool fNoProof;
        private readonly bool fDirty;
        private readonly bool fErr;
        private readonly bool fSmartTagClean;
        private readonly int fSmartTagId;
        private readonly string fBookmarkLinkTarget;

        /// <summary>
        /// Built with explicit zero, false, None and null arguments in constructor order. Spacing
        /// goes through the TDrawingCoordinate constructor with 0 instead of being left at its
        /// default value.
        /// </summary>
        private static readonly TDrawingTextAttributes fEmpty = new TDrawingTextAttributes(false, null, null, 0, false, false, TDrawingUnderlineStyle.None, TDrawingTextStrike.None, 0, TDrawingTextCapitalization.None, new TDrawingCoordinate(0), false, 0, false, false, false, false, 0, null);
        
        /// <summary>
        /// Empty TDrawingTextAttributes struct with everything to 0 or false.
        /// </summary>
        public static TDrawingTextAttributes Empty
        {
            get
            {
                return fEmpty;
            }
        }

        /// <exclude/>
        public TDrawingTextAttributes(bool aKumimoji, string aLang, string aAltLang, int aSize, bool aBold, bool aItalic, TDrawingUnderlineStyle aUnderline,
            TDrawingTextStrike aStrike, int aKern, TDrawingTextCapitalization aCapitalization, TDrawingCoordinate aSpacing, bool aNormalizeH, double aBaseline, bool aNoProof,
            bool aDirty, bool aErr, bool aSmartTagClean, int aSmartTagId, string aBookmarkLinkTarget)
        {
            fKumimoji = aKumimoji;
            fLang = aLang;
            fAltLang = aAltLang;
            fSize = aSize;
            fBold = aBold;
            fItalic = aItalic;
            fUnderline = aUnderline;
            fStrike = aStrike;
            fKern = aKern;
            fCapitalization = aCapitalization;
            fSpacing = aSpacing;
            fNormalizeH = aNormalizeH;
            fBaseline = aBaseline;
            fNoProof = aNoProof;
            fDirty = aDirty;
            fErr = aErr;
            fSmartTagClean = aSmartTagClean;
            fSmartTagId = aSmartTagId;
            fBookmarkLinkTarget = aBookmarkLinkTarget;
        }

        /// <summary>
        /// Kumimoji formatting.
        /// </summary>
        public bool Kumimoji { get { return fKumimoji;} }

        /// <summary>
        /// Language formatting.
        /// </summary>
        public string Lang { get { return fLang;} }

        /// <summary>
        /// Alternative Language formatting.
        /// </summary>
        public string AltLang { get { return fAltLang;} }

        /// <summary>
        /// Size formatting.
        /// </summary>
        public int Size { get { return fSize;} }

        /// <summary>
        /// Bold formatting.
        /// </summary>
        public bool Bold { get { return fBold;} }

        /// <summary>
        /// Italic formatting.
        /// </summary>
        public bool Italic { get { return fItalic;} }

        /// <summary>
        /// Underline formatting.
        /// </summary>
        public TDrawingUnderlineStyle Underline { get { return fUnderline;} }

        /// <summary>
        /// Strike formatting.
        /// </summary>
        public TDrawingTextStrike Strike { get { return fStrike;} }

        /// <summary>
        /// Kern formatting.
        /// </summary>
        public int Kern { get { return fKern;} }

        /// <summary>
        /// Capitalization formatting.
        /// </summary>
        public TDrawingTextCapitalization Capitalization { get { return fCapitalization;} }

        /// <summary>
        /// Spacing formatting.
        /// </summary>
        public TDrawingCoordinate Spacing { get { return fSpacing;} }

        /// <summary>
        /// NormalizeH formatting.
        /// </summary>
        public bool NormalizeH { get { return fNormalizeH;} }

        /// <summary>
        /// Baseline formatting.
        /// </summary>
        public double Baseline { get { return fBaseline;} }

        /// <summary>
        /// NoProof formatting.
        /// </summary>
        public bool NoProof { get { return fNoProof;} }

        /// <summary>
        /// Dirty formatting.
        /// </summary>
        public bool Dirty { get { return fDirty;} }

        /// <summary>
        /// Err formatting.
        /// </summary>
        public bool Err { get { return fErr;} }

        /// <summary>
        /// SmartTagClean formatting.
        /// </summary>
        public bool SmartTagClean { get { return fSmartTagClean;} }

        /// <summary>
        /// SmartTagId formatting.
        /// </summary>
        public int SmartTagId { get { return fSmartTagId;} }

        /// <summary>
        /// BookmarkLinkTarget formatting.
        /// </summary>
        public string BookmarkLinkTarget { get { return fBookmarkLinkTarget;} }

        #region IComparable Members
        /// <summary>
        /// Compares this structure to another one.
        /// </summary>
        public int CompareTo(Object obj)
        {
            // Null or any other type sorts before this value, so Equals returns false for it.
            if (!(obj is TDrawingTextAttributes))
            {
                return -1;
            }

            TDrawingTextAttributes op = (TDrawingTextAttributes)obj;
            int ret;

            ret = fKumimoji.CompareTo(op.fKumimoji);
            if (ret != 0)
            {
                return ret;
            }

            // string.Compare sorts null before any string and treats two nulls as equal, so a
            // missing language sorts first. The comparison is culture-sensitive under the current
            // culture.
            ret = string.Compare(fLang, op.fLang);
            if (ret != 0)
            {
                return ret;
            }

            ret = string.Compare(fAltLang, op.fAltLang);
            if (ret != 0)
            {
                return ret;
            }

            // Sizes compare numerically; a zero size, as in Empty, sorts before any positive size.
            ret = fSize.CompareTo(op.fSize);
            if (ret != 0)
            {
                return ret;
            }

            ret = fBold.CompareTo(op.fBold);
            if (ret != 0)
            {
                return ret;
            }

            ret = fItalic.CompareTo(op.fItalic);
            if (ret != 0)
            {
                return ret;
            }

            // Enum values compare by their underlying numbers, which is their declaration order.
            ret = fUnderline.CompareTo(op.fUnderline);
            if (ret != 0)
            {
                return ret;
            }

            ret = fStrike.CompareTo(op.fStrike);
            if (ret != 0)
            {
                return ret;
            }

            ret = fKern.CompareTo(op.fKern);
            if (ret != 0)
            {
                return ret;
            }

            ret = fCapitalization.CompareTo(op.fCapitalization);
            if (ret != 0)
            {
                return ret;
            }

            ret = fSpacing.CompareTo(op.fSpacing);
            if (ret != 0)
            {
                return ret;
            }

            ret = fNormalizeH.CompareTo(op.fNormalizeH);
            if (ret != 0)
            {
                return ret;
            }

            // double.CompareTo orders NaN below every number and equal to itself, so NaN baselines
            // still sort consistently.
            ret = fBaseline.CompareTo(op.fBaseline);
            if (ret != 0)
            {
                return ret;
            }

            ret = fNoProof.CompareTo(op.fNoProof);
            if (ret != 0)
            {
                return ret;
            }

            ret = fDirty.CompareTo(op.fDirty);
            if (ret != 0)
            {
                return ret;
            }

            ret = fErr.CompareTo(op.fErr);
            if (ret != 0)
            {
                return ret;
            }

            ret = fSmartTagClean.CompareTo(op.fSmartTagClean);
            if (ret != 0)
            {
                return ret;
            }

            ret = fSmartTagId.CompareTo(op.fSmartTagId);
            if (ret != 0)
            {
                return ret;
            }

            // Null bookmark targets sort first, as with Lang.
            ret = string.Compare(fBookmarkLinkTarget, op.fBookmarkLinkTarget);
            if (ret != 0)
            {
                return ret;
            }

            return 0;
        }

        /// <summary>
        /// Returns a hash code for this structure.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash covers every field that CompareTo checks. Keep both lists in step when
            // adding a field.
            return HashCombiner.HashObjects(new object[] { fKumimoji, fLang, fAltLang, fSize, fBold, fItalic, fUnderline, fStrike, fKern,
                fCapitalization, fSpacing, fNormalizeH, fBaseline, fNoProof, fDirty, fErr, fSmartTagClean, fSmartTagId, fBookmarkLinkTarget });
        }
        
        /// <summary>
        /// Determines whether two TDrawingTextAttributes are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Compares two TDrawingTextAttributes for equality.
        /// </summary>
        public static bool operator == (TDrawingTextAttributes o1, TDrawingTextAttributes o2)
        {
            return Object.Equals(o1, o2);
        }

        /// <summary>
        /// Compares two TDrawingTextAttributes for inequality.
        /// </summary>
        public static bool operator != (TDrawingTextAttributes o1, TDrawingTextAttributes o2)
        {
            return !Object.Equals(o1, o2);
        }

		/// <summary>
		/// Returns if o1 is less than o2.
		/// </summary>
		public static bool operator < (TDrawingTextAttributes o1, TDrawingTextAttributes o2)
		{
			return o1.CompareTo(o2) < 0;
		}

		/// <summary>
		/// Returns if o1 is greater than o2.
		/// </summary>
		public static bool operator > (TDrawingTextAttributes o1, TDrawingTextAttributes o2)
		{
			return o1.CompareTo(o2) > 0;
		}
        #endregion
    }

    /// <summary>
    /// Defines an underline in a drawing text element.
    /// </summary>
    public sealed class TDrawingUnderline : IComparable
    {
        /// <summary>
        /// Both parts are readonly and set only by the internal constructor, so an instance never
        /// changes after creation.
        /// </summary>
        internal readonly string firstPart;
        internal readonly string secondPart;

        internal TDrawingUnderline(string aFill, string aFollow)
        {
            firstPart = aFill;
            secondPart = aFollow;
        }

		#region IComparable Members

		/// <summary>
		/// Compares this underline to another underline.
		/// </summary>
		public int CompareTo(Object obj)
		{
			// A null or non-underline argument sorts before this one, so Equals(null) is false.
			// ReferenceEquals skips the overloaded == operator.
			TDrawingUnderline op = obj as TDrawingUnderline;
			if (ReferenceEquals(op, null)) 
			{
				return -1;
			}

			int ret;

            // First part decides first. Null parts sort before any string, and two nulls compare
            // equal.
            ret = string.Compare(firstPart, op.firstPart);
            if (ret != 0)
            {
                return ret;
            }

            ret = string.Compare(secondPart, op.secondPart);
            if (ret != 0)
            {
                return ret;
            }

			return 0;
		}

		/// <summary>
		/// Returns a hash code for this underline.
		/// </summary>
		public override int GetHashCode()
		{
            return HashCombiner.HashObjects(new object[] { firstPart, secondPart });
		}

        /// <summary>
        /// Determines whether two underlines are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equal means both parts compare equal under string.Compare.
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Compares two underlines for equality.
        /// </summary>
        public static bool operator == (TDrawingUnderline o1, TDrawingUnderline o2)
        {
            // Object.Equals returns true when both are null or the same instance and false when
            // just one is null. Otherwise it calls Equals above, so comparing with null never
            // dereferences it.
            return Object.Equals(o1, o2);
        }

        /// <summary>
        /// Compares two underlines for inequality.
        /// </summary>
        public static bool operator != (TDrawingUnderline o1, TDrawingUnderline o2)
        {
            return !Object.Equals(o1, o2);
        }
		#endregion
    }

    /// <summary>
    /// Defines an hyperlink in a drawing text element.
    /// </summary>
    public sealed class TDrawingHyperlink : IComparable
    {
        internal readonly string target;

        internal TDrawingHyperlink(string aHref)
        {
            target = aHref;
        }

		#region IComparable Members

		/// <summary>
		/// Compares this hyperlink to another hyperlink.
		/// </summary>
		public int CompareTo(Object obj)
		{
			// A null or non-hyperlink argument sorts before this one, so Equals(null) is false.
			TDrawingHyperlink op = obj as TDrawingHyperlink;
			if (ReferenceEquals(op, null)) 
			{
				return -1;
			}

			// Only the target decides order and equality. A null target sorts before any string.
			return string.Compare(target, op.target);
		}

		/// <summary>
		/// Returns a hash code for this hyperlink.
		/// </summary>
		public override int GetHashCode()
		{
            return HashCombiner.HashObjects(new object[] { target });
		}

        /// <summary>
        /// Determines whether two hyperlinks are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Compares two hyperlinks for equality.
        /// </summary>
        public static bool operator == (TDrawingHyperlink o1, TDrawingHyperlink o2)
        {
            // Object.Equals handles null operands before calling Equals, so == null is allowed on
            // either side.
            return Object.Equals(o1, o2);
        }

        /// <summary>
        /// Compares two hyperlinks for inequality.
        /// </summary>
        public static bool operator != (TDrawingHyperlink o1, TDrawingHyperlink o2)
        {
            return !Object.Equals(o1, o2);
        }
		#endregion

        /// <summary>
        /// The new instance holds the same target string. Strings are immutable, so sharing it is
        /// enough.
        /// </summary>
        internal TDrawingHyperlink Clone()
        {
            return new TDrawingHyperlink(target);
        }
    }
}
