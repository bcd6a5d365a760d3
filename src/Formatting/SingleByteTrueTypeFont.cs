/*
 * Represents a TrueType font written as a simple PDF font with WinAnsi encoding, one byte per
 * character. AddUsedText feeds every character through IsGlyphInRange, which records the lowest
 * and highest CP1252 codes used and, when embedding a subset, the glyphs needed. WriteFontObject
 * later writes FirstChar, LastChar and one width per code in that range, then the font descriptor.
 * Characters without a glyph here are measured and collected by the fallback fonts.
 */
using System;
using System.Drawing;
using FlexCel.Pdf;


namespace Formatting
{
	internal class SingleByteTrueTypeFont : FontObjectBase 
	{
		private readonly bool embedFont;

		private readonly bool subset;


		/// <summary>
		/// A firstChar of -1 means no character has been collected yet; both writers treat it as 0.
		/// </summary>
		protected int firstChar;
		protected int lastChar;

		private int fontDescriptorObjectNumber;
		public SingleByteTrueTypeFont(Font font, int embeddedFontReference, bool embedFonts, TFontSubset subsetFont, bool compress, bool unicode, EmbeddedFontData internalMetrics, FontStyle addedStyle, PdfResourceSet trace)
			:
			base(font, embeddedFontReference, compress, unicode, internalMetrics, addedStyle, trace)
		{
			embedFont = embedFonts;
			subset = subsetFont == TFontSubset.Subset;

			firstChar = -1;
			lastChar = 0;
		}


		private static string GetEncodingName()
		{
			return PdfNames.GetString(TPdfToken.WinAnsiEncodingName);
		}

		private static string GetSubtypeName()
		{
			return PdfNames.GetString(TPdfToken.TrueTypeName);
		}


		#region pdf generation

		private void WriteWidths(PdfWriter2 stream)
		{
			PdfOperators.WriteLine(stream, PdfNames.GetString(TPdfToken.WidthsName) + " " + PdfNames.GetString(TPdfToken.OpenArray));
			// Emits one width per code from FirstChar to LastChar; each byte is passed through
			// FromCp1252Mapped before its glyph is looked up. For example, codes 65..66 give two
			// widths. With nothing collected, the range is 0..0 and one width is written.
			int firstParsedChar = firstChar;

			if (firstParsedChar < 0) firstParsedChar = 0;

			for (int i = firstParsedChar; i <= lastChar; i++)
			{
				int charIndex = Support.Windows1252Codec.FromCp1252Mapped((byte)i);
				PdfOperators.WriteLine(stream, PdfFormat.FormatNumber(Math.Round(fontFile.GetGlyphWidth(fontFile.GetGlyphIndex(charIndex, false)))));
			}
			PdfOperators.WriteLine(stream, PdfNames.GetString(TPdfToken.CloseArray));
		}




		#endregion

		#region Abstract implementation

		internal override byte[] GetFontData(string s)
		{
			return Support.Windows1252Codec.ToCp1252Bytes(s);
		}

		public override float MeasureString(string s)
		{
			float result = 0f;
			int[] glyphs = new int[s.Length];
			bool[] subfontUsed = new bool[s.Length];

			for (int i = 0; i < s.Length; i++)
			{
				// Characters another font in the chain owns are measured by that font one at a
				// time. Their slot gets glyph 0 and a true subfontUsed flag, and both arrays then
				// go to fontFile.MeasureString. When no font has the glyph (f is null), this
				// font's own glyph index is used.
				EmbeddableFont f = GetFontForChar(s[i], 0);
				if (!ReferenceEquals(f, this) && f != null)
				{
					result += f.MeasureString(new string(s[i], 1));
					subfontUsed[i] = true;
					glyphs[i] = 0;
				}
				else
				{
					glyphs[i] = fontFile.GetGlyphIndex(s[i], true);
				}
			}
			return result + fontFile.MeasureString(glyphs, subfontUsed);
		}

		public override TextGlyph[] GetGlyphs(string s)
		{
			int[] glyphs = new int[s.Length];
			for (int i = 0; i < glyphs.Length; i++)
			{
				// Unlike MeasureString, no fallback font is consulted here.
				glyphs[i] = fontFile.GetGlyphIndex(s[i], false);
			}
			return fontFile.GetTextGlyphs(s, glyphs);
		}

		#endregion

		#region PDF Generation

		public override void WriteFontReference(PdfWriter2 stream, PdfDrawContext xref)
		{
			base.WriteFontReference(stream, xref);
			// Reserves the descriptor's object number; this must run before WriteFontObject, which
			// references and writes that number.
			fontDescriptorObjectNumber = xref.NewObjectNumber(stream); //Font descriptor object.
		}

		public override void WriteFontObject(PdfWriter2 stream, PdfDrawContext xref)
		{
			xref.SetObjectOffset(FontObjectNumber, stream);
			ObjectMarkers.BeginObject(stream, FontObjectNumber);
			PdfSaveState.BeginDictionary(stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.FontName));
			PdfSaveState.WriteEntry(stream, TPdfToken.SubtypeName, GetSubtypeName());
			// The subset tag goes into the name only when the font is both embedded and subset.
			PdfSaveState.WriteEntry(stream, TPdfToken.BaseFontName, BuildFontName(embedFont, subset));
			PdfSaveState.WriteEntry(stream, TPdfToken.EncodingName, GetEncodingName());
			long firstParsedChar = firstChar;
			if (firstParsedChar < 0) firstParsedChar = 0;

			PdfSaveState.WriteEntry(stream, TPdfToken.FirstCharName, PdfFormat.FormatLong(firstParsedChar));
			PdfSaveState.WriteEntry(stream, TPdfToken.LastCharName, PdfFormat.FormatLong(lastChar));
			xref.SetObjectOffset(fontDescriptorObjectNumber, stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.FontDescriptorName, ObjectMarkers.GetReference(fontDescriptorObjectNumber));
			WriteWidths(stream);
			PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);

			WriteFontDescriptor(stream, fontDescriptorObjectNumber, xref, embedFont, subset);
		}

		#endregion
		#region FontCollector

		public override bool IsGlyphInRange(int c, int level)
		{
			bool knonwnGlyph = fontFile.HasGlyph(c);
			if (!knonwnGlyph)
			{
				EmbeddableFont font = GetFallbackFont(level);
				if (font != null && font.IsGlyphInRange(c, level + 1))
					return true;
			}
			// At level 0 a character is recorded even without a glyph, so the top-level font's
			// range still covers it when no fallback accepted it. A character that a fallback
			// accepted has already returned above without being recorded here.
			if (knonwnGlyph || level == 0)
			{
				// For example, 'A' gives code 65. firstChar becomes 65 if it was -1 or larger, and
				// lastChar becomes 65 if it was smaller.
				byte code = Support.Windows1252Codec.ToCp1252Byte(c);
				if (firstChar < 0 || code < firstChar) firstChar = code;
				if (code > lastChar) lastChar = code;
				//If we are not embeddign the font, we don't need to enter the character or the font will have issues with the subsetting.
				if (embedFont && subset)
				{
					fontResource.AddGlyph(c);
				}
			}
			return knonwnGlyph;
		}

		public override void AddUsedText(string s)
		{
			for (int i = 0; i < s.Length; i++)
			{
				int c = s[i];
				// This collecting pass must cover all text before WriteFontObject, since the range
				// and subset glyphs come only from here.
				IsGlyphInRange(c, 0);
			}
		}
		#endregion
	}
}
