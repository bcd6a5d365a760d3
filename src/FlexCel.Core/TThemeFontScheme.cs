/*
 * Describes a workbook theme's font scheme: a name plus major and minor fonts. Each font holds
 * Latin, East Asian and complex-script text fonts and an ordered map from script codes to
 * typefaces. Two static script-to-typeface tables feed the built-in default fonts. The property
 * setters install those defaults whenever null is assigned, so a new scheme starts with default
 * fonts. IsStandard compares the current fonts against the defaults through StdEquals, which
 * checks that the three text fonts carry only a typeface and that every script entry matches a
 * static lookup map. TThemeTextFont is an immutable value type whose equality and ordering all
 * come from one field-by-field CompareTo.
 */
using System;
using System.Collections.Generic;
using Support;

namespace FlexCel.Core
{
    public class TThemeFontScheme
    {
        private TThemeFont fMajorFont;
		
		private TThemeFont fMinorFont;

        private string fName;

		private static readonly ScriptFontPair[] majorFont = GetMajorFont();
		private static readonly ScriptFontPair[] minorFont = GetMinorFont();

		/// <summary>
		/// Each pair maps a four-letter script code to a typeface name; entries appear in the same
		/// order as in GetMinorFont, and the two tables differ only for Arab, Hebr, Khmr and Viet.
		/// </summary>
		private static ScriptFontPair[] GetMajorFont()
		{
			return new ScriptFontPair[]{
                new ScriptFontPair("Jpan", "ＭＳ Ｐゴシック"),
                new ScriptFontPair("Hang", "맑은 고딕"),
                new ScriptFontPair("Hans", "宋体"),
                new ScriptFontPair("Hant", "新細明體"),
                new ScriptFontPair("Arab", "Arial"),
                new ScriptFontPair("Hebr", "Arial"),
                new ScriptFontPair("Thai", "Tahoma"),
                new ScriptFontPair("Ethi", "Nyala"),
                new ScriptFontPair("Beng", "Vrinda"),
                new ScriptFontPair("Gujr", "Shruti"),
                new ScriptFontPair("Khmr", "DaunPenh"),
                new ScriptFontPair("Knda", "Tunga"),
                new ScriptFontPair("Guru", "Raavi"),
                new ScriptFontPair("Cans", "Euphemia"),
                new ScriptFontPair("Cher", "Plantagenet Cherokee"),
                new ScriptFontPair("Yiii", "Microsoft Yi Baiti"),
                new ScriptFontPair("Tibt", "Microsoft Himalaya"),
                new ScriptFontPair("Thaa", "MV Boli"),
                new ScriptFontPair("Deva", "Mangal"),
                new ScriptFontPair("Telu", "Gautami"),
                new ScriptFontPair("Taml", "Latha"),
                new ScriptFontPair("Syrc", "Estrangelo Edessa"),
                new ScriptFontPair("Orya", "Kalinga"),
                new ScriptFontPair("Mlym", "Kartika"),
                new ScriptFontPair("Laoo", "DokChampa"),
                new ScriptFontPair("Sinh", "Iskoola Pota"),
                new ScriptFontPair("Mong", "Mongolian Baiti"),
                new ScriptFontPair("Viet", "Arial"),
                new ScriptFontPair("Uigh", "Microsoft Uighur"),
                new ScriptFontPair("Geor", "Sylfaen"),
            };
		}

		/// <summary>
		/// Copies each pair into a map keyed by script; a later pair with the same script would
		/// overwrite an earlier one, though the tables hold each script once.
		/// </summary>
		private static InvariantStringMap GetMinorFontDic()
		{
			InvariantStringMap ret = new InvariantStringMap();

			foreach (ScriptFontPair pair in  majorFont)
			{
				ret[pair.Script] = pair.Typeface;
			}

			return ret;
		}

		private static ScriptFontPair[] GetMinorFont()
		{
			return new ScriptFontPair[]{
                new ScriptFontPair("Jpan", "ＭＳ Ｐゴシック"),
                new ScriptFontPair("Hang", "맑은 고딕"),
                new ScriptFontPair("Hans", "宋体"),
                new ScriptFontPair("Hant", "新細明體"),
                new ScriptFontPair("Arab", "Times New Roman"),
                new ScriptFontPair("Hebr", "Times New Roman"),
                new ScriptFontPair("Thai", "Tahoma"),
                new ScriptFontPair("Ethi", "Nyala"),
                new ScriptFontPair("Beng", "Vrinda"),
                new ScriptFontPair("Gujr", "Shruti"),
                new ScriptFontPair("Khmr", "MoolBoran"),
                new ScriptFontPair("Knda", "Tunga"),
                new ScriptFontPair("Guru", "Raavi"),
                new ScriptFontPair("Cans", "Euphemia"),
                new ScriptFontPair("Cher", "Plantagenet Cherokee"),
                new ScriptFontPair("Yiii", "Microsoft Yi Baiti"),
                new ScriptFontPair("Tibt", "Microsoft Himalaya"),
                new ScriptFontPair("Thaa", "MV Boli"),
                new ScriptFontPair("Deva", "Mangal"),
                new ScriptFontPair("Telu", "Gautami"),
                new ScriptFontPair("Taml", "Latha"),
                new ScriptFontPair("Syrc", "Estrangelo Edessa"),
                new ScriptFontPair("Orya", "Kalinga"),
                new ScriptFontPair("Mlym", "Kartika"),
                new ScriptFontPair("Laoo", "DokChampa"),
                new ScriptFontPair("Sinh", "Iskoola Pota"),
                new ScriptFontPair("Mong", "Mongolian Baiti"),
                new ScriptFontPair("Viet", "Times New Roman"),
                new ScriptFontPair("Uigh", "Microsoft Uighur"),
                new ScriptFontPair("Geor", "Sylfaen"),
            };
		}

		/// <summary>
		/// These maps are filled by looping over the arrays declared above, and static field
		/// initializers run in textual order, so moving these declarations above the arrays would
		/// make the loops run over null and throw during type initialization.
		/// </summary>
		private static readonly InvariantStringMap majorFontDic = GetMajorFontDic();
		
		private static readonly InvariantStringMap minorFontDic = GetMinorFontDic();

        private static InvariantStringMap GetMajorFontDic()
        {
            InvariantStringMap ret = new InvariantStringMap();

            foreach (ScriptFontPair pair in minorFont)
            {
                ret[pair.Script] = pair.Typeface;
            }

            return ret;
        }

        /// <summary>
        /// Assigning null through the properties rather than the fields makes the setters build
        /// fresh default fonts, so a new scheme does not start with null fonts.
        /// </summary>
        public TThemeFontScheme()
		{
			fName = "Office";//default name
			MajorFont = null;
			MinorFont = null;
		}

		/// <summary>
		/// Builds new objects on each call, so a caller can change the result without affecting
		/// another scheme; the East Asian and complex-script fonts get an empty typeface, which
		/// IsTypefaceOnly(null) treats as a match.
		/// </summary>
		private TThemeFont DefaultMajorFont()
		{
			TThemeFont ret = new TThemeFont();
			ret.Latin = new TThemeTextFont("Cambria", null, TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY, TFontCharSet.Default);
			ret.EastAsian = new TThemeTextFont(string.Empty, null, TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY, TFontCharSet.Default);
			ret.ComplexScript = new TThemeTextFont(string.Empty, null, TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY, TFontCharSet.Default);

			foreach(ScriptFontPair pair in minorFont)
			{
				ret.AddFont(pair.Script, pair.Typeface);
			}

			return ret;
		}

		/// <summary>
		/// Same shape as DefaultMajorFont, but with Calibri as the Latin typeface.
		/// </summary>
		private TThemeFont DefaultMinorFont()
		{
			TThemeFont ret = new TThemeFont();
			ret.Latin = new TThemeTextFont("Calibri", null, TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY, TFontCharSet.Default);
			ret.EastAsian = new TThemeTextFont(string.Empty, null, TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY, TFontCharSet.Default);
			ret.ComplexScript = new TThemeTextFont(string.Empty, null, TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY, TFontCharSet.Default);

			foreach (ScriptFontPair pair in majorFont)
			{
				ret.AddFont(pair.Script, pair.Typeface);
			}

			return ret;
		}


		public string Name
		{
			get
			{
				return fName;
			}
			set
			{
				fName = value;
			}
		}

		/// <summary>
		/// Assigning null restores the default major font instead of storing null; a non-null value
		/// is stored as given, not copied, so later changes to that object show up here.
		/// </summary>
		public TThemeFont MajorFont
		{
			get
			{
				return fMajorFont;
			}
			set
			{
			if (value == null)
				{
					fMajorFont = DefaultMajorFont();
				}
				else
				{
					fMajorFont = value;
				}

			}
		}

		public TThemeFont MinorFont
		{
			get
			{
				return fMinorFont;
			}
			set
			{
				if (value == null)
				{
					fMinorFont = DefaultMinorFont();
				}
				else
				{
					fMinorFont = value;
				}

			}
		}

		/// <summary>
		/// The new scheme's constructor has already built default fonts; the fields are then
		/// overwritten directly, bypassing the setters, so a null font stays null instead of being
		/// replaced by defaults, and non-null fonts are deep-copied.
		/// </summary>
		internal TThemeFontScheme Clone()
		{
			TThemeFontScheme ret = new TThemeFontScheme();
			ret.Name = Name;
			ret.fMajorFont = (fMajorFont == null? null: fMajorFont.Clone());
			ret.fMinorFont = (fMinorFont == null ? null : fMinorFont.Clone());
			return ret;
		}

		/// <summary>
		/// True only when the name equals "Office" exactly (case-sensitive) and each font is either
		/// null or passes StdEquals with its expected Latin typeface: Cambria for major, Calibri
		/// for minor.
		/// </summary>
		internal bool IsStandard
		{
            get
            {
				if (Name == "Office" && (MajorFont == null || StdEquals(MajorFont, "Cambria")) && (MinorFont == null || StdEquals(MinorFont, "Calibri")))
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// The Latin font must carry only aLatinName with default pitch, default character set and
		/// no panose, and the other two text fonts must carry only a null or empty typeface, before
		/// the script-map checks run.
		/// </summary>
		private bool StdEquals(TThemeFont aFont, string aLatinName)
		{
			if (aFont.Latin.IsTypefaceOnly(aLatinName) &&
				aFont.EastAsian.IsTypefaceOnly(null) &&
                aFont.ComplexScript.IsTypefaceOnly(null) && 
				StdEquals(MajorFont, majorFontDic) && 
				StdEquals(MinorFont, minorFontDic))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Passes when every script in aFont exists in aScript with the same typeface; scripts
		/// found only in aScript don't matter, so a font with no script entries always passes.
		/// Example: Thai→Tahoma passes against a map holding Thai→Tahoma but fails as Thai→Arial.
		/// </summary>
		private static bool StdEquals(TThemeFont aFont, InvariantStringMap aScript)
		{
			foreach(string s in aFont.GetFontScripts())
			{
				string ff;
				if (!aScript.TryGetValue(s, out ff)) return false;
				if (ff != aFont.GetFont(s)) return false;
			}

			return true;
		}

    }

	/// <summary>
	/// fontDic holds the typefaces and fontOrder their insertion order; both must hold the same
	/// scripts, which AddFont and ClearFonts keep by updating them together.
	/// </summary>
	public class TThemeFont
	{
		private TThemeTextFont fLatin;

		private TThemeTextFont fEastAsian;

		private TThemeTextFont fComplexScript;

		InvariantStringMap fontDic;
		private List<string> fontOrder;


		public TThemeFont()
		{
			fontDic = new InvariantStringMap();
			fontOrder = new List<string>();
		}

		/// <summary>
		/// Chains to the parameterless constructor first so the map and order list exist before the
		/// text fonts are set.
		/// </summary>
		public TThemeFont(TThemeTextFont aLatin, TThemeTextFont aEastAsian, TThemeTextFont aComplexScript): this()
		{
			Latin = aLatin;
			EastAsian = aEastAsian;
			ComplexScript = aComplexScript;
		}

		public TThemeTextFont Latin
		{
			get
			{
				return fLatin;
			}
			set
			{
				fLatin = value;
			}
		}

		public TThemeTextFont EastAsian
		{
			get
			{
				return fEastAsian;
			}
			set
			{
				fEastAsian = value;
			}
		}

		public TThemeTextFont ComplexScript
		{
			get
			{
				return fComplexScript;
			}
			set
			{
				fComplexScript = value;
			}
		}

		/// <summary>
		/// A null typeface removes an existing script from both collections. Otherwise the typeface
		/// is stored, and the script is appended to the order only when new, so re-adding a script
		/// changes its typeface but keeps its position. A null typeface for an absent script takes
		/// the else branch and is stored as a null entry.
		/// </summary>
		public void AddFont(string script, string typeface)
		{
			if (typeface == null && fontDic.ContainsKey(script))
			{
				fontDic.Remove(script);
				fontOrder.Remove(script);
			}
			else
			{
				bool isNew = !fontDic.ContainsKey(script);
				fontDic[script] = typeface;
				if (isNew) fontOrder.Add(script);
			}
		}

		/// <summary>
		/// Returns null both for unknown scripts and for scripts stored with a null typeface.
		/// </summary>
		public string GetFont(string script)
		{
			string ret;
			if (fontDic.TryGetValue(script, out ret)) return ret;

			return null;
		}

		public void ClearFonts()
		{
			fontDic.Clear();
			fontOrder.Clear();
		}

		/// <summary>
		/// Sizes the array by fontDic but fills it from fontOrder, which relies on both holding the
		/// same scripts; the result is a new array in insertion order.
		/// </summary>
		public string[] GetFontScripts()
		{
			string[] ret = new string[fontDic.Count];
			int i = 0;
			foreach(string s in fontOrder)
			{
				ret[i] = s;
				i++;
			}

			return ret;
		}

		/// <summary>
		/// The text fonts are value types and are copied on assignment; replaying AddFont over
		/// fontOrder rebuilds the map with the same script order.
		/// </summary>
		public TThemeFont Clone()
		{
			TThemeFont ret = new TThemeFont();
			ret.Latin = Latin;
			ret.EastAsian = EastAsian;
			ret.ComplexScript = ComplexScript;			
			foreach(string k in fontOrder)
			{
				ret.AddFont(k, fontDic[k]);
			}

			return ret;
		}

		/// <summary>
		/// Text fonts are compared with TThemeTextFont's == operator, which checks all four fields,
		/// and script maps are compared by content regardless of insertion order.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as TThemeFont;
			if (other == null) return this == null;
			
			return Latin == other.Latin &&
				   EastAsian == other.EastAsian &&
				   ComplexScript == other.ComplexScript &&
				   Equals(fontDic, other.fontDic);
		}

		/// <summary>
		/// With equal counts, checking that each key of the first maps to the same string in the
		/// second also rules out extra keys in the second.
		/// </summary>
		private bool Equals(InvariantStringMap aDic1, InvariantStringMap aDic2)
		{
			if (aDic1 == null) return aDic2 == null;
			if (aDic2 == null) return false;
			if (aDic1.Count != aDic2.Count) return false;
			foreach (string k in aDic1.Keys)
			{
				if (!aDic2.ContainsKey(k)) return false;
				if (aDic2[k] != aDic1[k]) return false;
			}

			return true;
		}


		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { Latin, EastAsian, ComplexScript, fontOrder });
		}

	}

	/// <summary>
	/// Immutable value type; comparison, equality and hashing all use its four fields, taken in the
	/// order Typeface, Panose, Pitch, CharSet.
	/// </summary>
	public struct TThemeTextFont: IComparable, IComparable<TThemeTextFont>
	{
		private readonly string fTypeface;
		private readonly string fPanose;
		private readonly TPitchFamily fPitch;
		private readonly TFontCharSet fCharSet;

		public TThemeTextFont(string aTypeface, string aPanose, TPitchFamily aPitch, TFontCharSet aCharSet)
		{
			fTypeface = aTypeface;
			fPanose = aPanose;
			fPitch = aPitch;
			fCharSet = aCharSet;
		}

		public string Typeface
		{
			get
			{
				return fTypeface;
			}
		}

		public string Panose
		{
			get
			{
				return fPanose;
			}
		}

		public TPitchFamily Pitch
		{
			get
			{
				return fPitch;
			}
		}

		public TFontCharSet CharSet
		{
			get
			{
				return fCharSet;
			}
		}

		/// <summary>
		/// True when the typeface matches, with null and empty treated alike, and every other field
		/// is at its default. Example: typeface "" with null panose, unknown pitch family and
		/// default charset passes IsTypefaceOnly(null).
		/// </summary>
		internal bool IsTypefaceOnly(string aTypeface)
		{
			if (Eq(Typeface, aTypeface) && Pitch == TPitchFamily.DEFAULT_PITCH__UNKNOWN_FONT_FAMILY && CharSet == TFontCharSet.Default && (Panose == null || Panose.Length == 0)) return true;
			return false;
		}

		/// <summary>
		/// Maps null to empty before an ordinal comparison, so Eq(null, "") is true while Eq("A",
		/// "a") is false.
		/// </summary>
		private bool Eq(string aS1, string aS2)
		{
			if (aS1 == null)
			{
				aS1 = String.Empty;
			}

			if (aS2 == null)
			{
				aS2 = String.Empty;
			}

			return aS1 == aS2;
		}

		/// <summary>
		/// Returns the first nonzero field result, so typeface decides the order and charset only
		/// breaks the final tie.
		/// </summary>
		public int CompareTo(TThemeTextFont obj)
		{
			int r;
			r = SystemUtils.CompareObjects(Typeface, obj.Typeface);
			if (r != 0) return r;

			r = SystemUtils.CompareObjects(Panose, obj.Panose);
			if (r != 0) return r;

			r = Pitch.CompareTo(obj.Pitch);
			if (r != 0) return r;

			r = CharSet.CompareTo(obj.CharSet);
			if (r != 0) return r;

			return 0;
		}

		/// <summary>
		/// Any object that is not a TThemeTextFont, including null, returns -1, placing this
		/// instance before it.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is TThemeTextFont)) return -1;

			return CompareTo((TThemeTextFont)obj);
		}

		/// <summary>
		/// Null strings hash as 0, so a default struct whose strings are null still gets a hash.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCombiner.CombineHashes(new int[] { Typeface == null ? 0 : Typeface.GetHashCode(), Panose == null ? 0 : Panose.GetHashCode(), Pitch.GetHashCode(), CharSet.GetHashCode() });
		}

		/// <summary>
		/// Unlike CompareTo(object), which returns -1 for a foreign type, this returns false.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is TThemeTextFont)) return false;

			return CompareTo((TThemeTextFont)obj) == 0;
		}

		public static bool operator ==(TThemeTextFont f1, TThemeTextFont f2)
		{
			return f1.CompareTo(f2) == 0;
		}

		public static bool operator !=(TThemeTextFont f1, TThemeTextFont f2)
		{
			return f1.CompareTo(f2) != 0;
		}

		public static bool operator > (TThemeTextFont o1, TThemeTextFont o2)
		{
			return o1.CompareTo(o2) > 0;
		}

		public static bool operator <(TThemeTextFont o1, TThemeTextFont o2)
		{
			return o1.CompareTo(o2) < 0;
		}
	}

}
