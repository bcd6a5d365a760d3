/*
 * Shared base for fonts backed by a parsed TrueType file. It builds the PDF font name and scales
 * file metrics from font units to a 1000-unit space. Subclasses call WriteFontDescriptor after
 * writing their own font dictionaries, and GetFontForChar walks the fallback chain for characters
 * the file has no glyph for.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using FlexCel.Pdf;


namespace Formatting
{
	internal abstract class FontObjectBase : EmbeddableFont
	{
		protected TrueTypeFontFile fontFile;
		protected EmbeddedFontData fontResource;
		protected bool compressStreams;

		/// <summary>
		/// Styles the file lacks but the caller requested (the addedStyle from FontCache2.Add); in
		/// this class they only affect the name suffix in BuildFontName.
		/// </summary>
		protected FontStyle style;

		protected FontObjectBase(Font font, int embeddedFontReference, bool compress, bool unicode, EmbeddedFontData internalMetrics, FontStyle addedStyle, PdfResourceSet trace)
			: base(font, embeddedFontReference, unicode, trace)
		{
			compressStreams = compress;
			fontResource = internalMetrics;
			fontFile = internalMetrics.FontSource;
			style = addedStyle;
		}

		/// <summary>
		/// Produces "/" + optional subset tag + PostScript name + style suffix. The tag is added
		/// only when both flags are true. For example, a file with PostScript name X and style Bold
		/// gives "/X" followed by the Bold token.
		/// </summary>
		protected string BuildFontName(bool knownSubset, bool realSubset)
		{
			string result = "/";
			if (realSubset)
			{
				if (knownSubset)
				{
					result += "ABGVAA+";
				}
			}

			result += fontFile.GetPostScriptName();

			if ((style & FontStyle.Italic) != 0)
			{
				if ((style & FontStyle.Bold) != 0)
				{
					result += PdfNames.GetString(TPdfToken.BoldItalic);
				}
				else
				{
					result += PdfNames.GetString(TPdfToken.Italic);
				}
			}
			else if ((style & FontStyle.Bold) != 0)
			{
				result += PdfNames.GetString(TPdfToken.Bold);
			}

			return result;
		}

		public override float GetAscent()
		{
			return fontFile.GetLineGap() * 1000f / fontFile.GetUnitsPerEm();
		}

		public override float GetDescent()
		{
			return fontFile.GetAscender() * 1000f / fontFile.GetUnitsPerEm();
		}

		public override float GetCapHeight()
		{
			return fontFile.GetDescender() * 1000f / fontFile.GetUnitsPerEm();
		}

		public override float GetStemWidth()
		{
			return fontFile.GetUnderlinePosition() * 1000f / fontFile.GetUnitsPerEm();
		}

		#region PDF Generation

		protected void WriteFontDescriptor(PdfWriter2 stream, int fontDescriptorIndex, PdfDrawContext xref, bool knownSubset, bool realSubset)
		{
			xref.SetObjectOffset(fontDescriptorIndex, stream);
			ObjectMarkers.BeginObject(stream, fontDescriptorIndex);
			PdfSaveState.BeginDictionary(stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.FontDescriptorName));
			PdfSaveState.WriteEntry(stream, TPdfToken.FontNameName, BuildFontName(knownSubset, realSubset));
			string openArray = PdfNames.GetString(TPdfToken.OpenArray);
			FontBoundingBox box = fontFile.GetBoundingBox();

			string openCloseArray = openArray + box.ToPdfString(fontFile.GetUnitsPerEm()) + PdfNames.GetString(TPdfToken.CloseArray);

			PdfSaveState.WriteEntry(stream, TPdfToken.FontBBoxName, openCloseArray);
			// Each metric is scaled to 1000 units per em and rounded. For example, an ascender of
			// 1854 in a 2048-unit font gives 1854 * 1000 / 2048 = 905.27, written as 905.
			PdfSaveState.WriteEntry(stream, TPdfToken.FontAscentName, (int)Math.Round(fontFile.GetAscender() * 1000f / fontFile.GetUnitsPerEm()));
			PdfSaveState.WriteEntry(stream, TPdfToken.FontDescentName, (int)Math.Round(fontFile.GetDescender() * 1000f / fontFile.GetUnitsPerEm()));
			PdfSaveState.WriteEntry(stream, TPdfToken.CapHeightName, (int)Math.Round(fontFile.GetCapHeight() * 1000f / fontFile.GetUnitsPerEm()));
			PdfSaveState.WriteEntry(stream, TPdfToken.ItalicAngleName, fontFile.GetItalicAngle().ToString(CultureInfo.InvariantCulture));
			PdfSaveState.WriteEntry(stream, TPdfToken.StemVName, 80);
			PdfSaveState.WriteEntry(stream, TPdfToken.FlagsName, fontFile.GetFlags());
			// The FontFile2 entry is written only when knownSubset is true; its object number
			// comes from GetOrAssignObjectNumber on the shared EmbeddedFontData.
			if (knownSubset)
			{
				PdfSaveState.WriteEntry(stream, TPdfToken.FontFile2Name, ObjectMarkers.GetReference(fontResource.GetOrAssignObjectNumber(stream, xref)));
			}
			PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);

			// Called after the descriptor object is closed, since PDF indirect objects cannot be
			// nested.
			fontResource.WriteFontFile(stream, xref, compressStreams);
		}

		#endregion

		public override EmbeddableFont GetFontForChar(char c, int level)
		{
			// A character with no glyph here is handed to the fallback font for this level,
			// recursing with level + 1. A null result means no font in the chain has it.
			if (fontFile.HasGlyph(c)) return this;
			EmbeddableFont nextFont = GetFallbackFont(level);
			if (nextFont != null) return nextFont.GetFontForChar(c, level + 1);
			return null;
		}
	}
}
