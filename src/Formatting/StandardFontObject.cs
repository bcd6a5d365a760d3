/*
 * Represents one of the four standard PDF Type 1 fonts, chosen from the requested font's name,
 * with WinAnsi encoding. The constructor picks the kind and PostScript base name and loads fixed
 * width tables. Measuring and glyph building use CP1252 bytes as character codes at 1000 units per
 * em. Nothing is embedded or collected, so WriteFontObject writes only a small font dictionary,
 * with no widths or descriptor.
 */
using System.Drawing;
using System.Globalization;
using FlexCel.Pdf;



namespace Formatting
{
	internal class StandardFontObject : EmbeddableFont
	{
		//This can be any of:
		//Times-Roman
		//Helvetica
		//Courier
		//Symbol
		private StandardFontKind fontKind;
		/// <summary>
		/// These arrays are indexed by (int)fontKind, so the order of each one must follow the
		/// StandardFontKind values.
		/// </summary>
		private static readonly int[] DescentValues = new int[] { 683, 718, 693, 629 };
		private static readonly int[] CapHeightValues = new int[] { 217, 207, 216, 157 };
		private static readonly int[] StemWidthValues = new int[] { -100, -100, -100, -100 };
		private static readonly int[] AscentValues = new int[] { 150, 150, 150, 0 };


		/// <summary>
		/// The width table for the chosen kind and style is loaded in every case. The metrics field
		/// is loaded only when useSubstitution is set; otherwise it stays null when passed to
		/// GlyphMeasurer.
		/// </summary>
		private int[] charWidths;
		private StandardFontMetrics metrics; //always in 1000 units.

		public StandardFontObject(Font font, int embeddedFontReference, bool unicode, PdfResourceSet trace)
			: base(font, embeddedFontReference, unicode, trace)
		{
			// Spaces are removed, and the name is upper-cased and wrapped in semicolons, so it
			// matches only a whole entry of a semicolon-separated name list. For example, "Times
			// New Roman" becomes ";TIMESNEWROMAN;". The lists are tried in the order symbol,
			// serif, fixed, and any other name falls to Helvetica.
			string fn = ";" + font.Name.Replace(" ", string.Empty).ToUpper(CultureInfo.InvariantCulture) + ";";

			if (PdfNames.GetString(TPdfToken.StSymbolFonts).IndexOf(fn) >= 0)
			{
				fontName = PdfNames.GetString(TPdfToken.PsSymbol);
				fontKind = StandardFontKind.Symbol;
			}
			else if (PdfNames.GetString(TPdfToken.StSerifFonts).IndexOf(fn) >= 0)
			{
				fontName = PdfNames.GetString(TPdfToken.PsTimes);
				fontKind = StandardFontKind.Times;
			}
			else if (PdfNames.GetString(TPdfToken.StFixedFonts).IndexOf(fn) >= 0)
			{
				fontName = PdfNames.GetString(TPdfToken.PsCourier);
				fontKind = StandardFontKind.Courier;
			}
			else
			{
				fontName = PdfNames.GetString(TPdfToken.PsHelvetica);
				fontKind = StandardFontKind.Helvetica;
			}

			charWidths = StandardFontTables.GetCharWidths(fontKind, fontStyle);
			if (useSubstitution)
			{
				metrics = StandardFontTables.GetMetrics(fontKind, fontStyle);
			}
		}

		internal override byte[] GetFontData(string s)
		{
			return Support.Windows1252Codec.ToCp1252Bytes(s);
		}

		private string BuildBaseFontName()
		{
			string sub = "/" + fontName;
			// The comparison starts at index 1, so the leading "/" is skipped. Times gets Roman,
			// Italic, Bold or BoldItalic suffixes. Every other kind gets Oblique in place of
			// Italic and no suffix when plain; for example, Courier bold italic gives "/" +
			// Courier + the BoldOblique token.
			if (string.Compare(sub, 1, PdfNames.GetString(TPdfToken.PsTimes), 0, sub.Length, System.StringComparison.CurrentCulture) == 0)
			{
				if ((fontStyle & FontStyle.Italic) != 0)
				{
					if ((fontStyle & FontStyle.Bold) != 0)
					{
						sub += PdfNames.GetString(TPdfToken.PsBoldItalic);
					}
					else
					{
						sub += PdfNames.GetString(TPdfToken.PsItalic);
					}
				}
				else if ((fontStyle & FontStyle.Bold) != 0)
				{
					sub += PdfNames.GetString(TPdfToken.PsBold);
				}
				else
				{
					sub += PdfNames.GetString(TPdfToken.PsRoman);
				}
			}
			else
			{
				if ((fontStyle & FontStyle.Italic) != 0)
				{
					if ((fontStyle & FontStyle.Bold) != 0)
					{
						sub += PdfNames.GetString(TPdfToken.PsBoldOblique);
					}
					else
					{
						sub += PdfNames.GetString(TPdfToken.PsOblique);
					}
				}
				else if ((fontStyle & FontStyle.Bold) != 0)
				{
					sub += PdfNames.GetString(TPdfToken.PsBold);
				}
			}
			return sub;
		}

		private static string GetEncodingName()
		{
			return PdfNames.GetString(TPdfToken.WinAnsiEncodingName);
		}

		public override EmbeddableFont GetFontForChar(char c, int level)
		{
			// Any character CP1252 can encode stays with this font; others go down the fallback
			// chain.
			if (Support.Windows1252Codec.IsCp1252Char(c)) return this;
			EmbeddableFont nextFont = GetFallbackFont(level);
			if (nextFont != null) return nextFont.GetFontForChar(c, level + 1);
			return null;
		}

		public override TextGlyph[] GetGlyphs(string s)
		{
			byte[] glyphs = Support.Windows1252Codec.ToCp1252Bytes(s);

			int[] g = new int[glyphs.Length];
			for (int i = 0; i < s.Length; i++)
			{
				g[i] = glyphs[i];
			}
			return GlyphMeasurer.BuildGlyphs(s, g, metrics, 1000f);
		}

		public override float MeasureString(string s)
		{
			byte[] glyphs = Support.Windows1252Codec.ToCp1252Bytes(s);

			int[] g = new int[glyphs.Length];
			// bg stays all false, since no character is handed to a fallback font when measuring
			// here.
			bool[] bg = new bool[glyphs.Length];
			for (int i = 0; i < s.Length; i++)
			{

				g[i] = glyphs[i];
			}

			return GlyphMeasurer.MeasureString(g, charWidths, metrics, 1000f, bg);
		}

		public override float GetAscent()
		{
			return AscentValues[(int)fontKind];
		}

		public override float GetDescent()
		{
			return DescentValues[(int)fontKind];
		}

		public override float GetCapHeight()
		{
			return CapHeightValues[(int)fontKind];
		}

		public override float GetStemWidth()
		{
			return StemWidthValues[(int)fontKind];
		}

		public override void WriteFontObject(PdfWriter2 stream, PdfDrawContext xref)
		{
			xref.SetObjectOffset(FontObjectNumber, stream);

			ObjectMarkers.BeginObject(stream, FontObjectNumber);
			PdfSaveState.BeginDictionary(stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.FontName));
			PdfSaveState.WriteEntry(stream, TPdfToken.SubtypeName, PdfNames.GetString(TPdfToken.Type1Name));
			PdfSaveState.WriteEntry(stream, TPdfToken.BaseFontName, BuildBaseFontName());
			PdfSaveState.WriteEntry(stream, TPdfToken.EncodingName, GetEncodingName());
			PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);
		}

		/// <summary>
		/// Always false. So when this font is the first fallback of a TrueType font, that font
		/// records the character itself at level 0.
		/// </summary>
		public override bool IsGlyphInRange(int c, int level)
		{
			return false;
		}

		public override void AddUsedText(string s)
		{
			//Builtin fonts, do not use the font collector.
		}
	}
}
