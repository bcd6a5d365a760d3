/*
 * Represents a TrueType font written as a composite PDF font: a Type 0 font with Identity-H
 * encoding, whose one CIDFontType2 descendant, ToUnicode CMap and descriptor are separate objects.
 * Text is encoded as two-byte big-endian glyph ids taken from the font file and renumbered by the
 * shared EmbeddedFontData. AddUsedText must run over all text before WriteFontObject, because
 * IsGlyphInRange is what fills the width map and the ToUnicode map that get written.
 * WriteFontReference must also run first, since it reserves the four object numbers
 * WriteFontObject uses.
 */
using System;
using System.Drawing;


using System.Text;
using System.Globalization;
using FlexCel.Pdf;


namespace Formatting
{
	internal class Type0FontObject : FontObjectBase
	{
		/// <summary>
		/// Maps each renumbered glyph id back to its Unicode character; it is filled only by
		/// IsGlyphInRange.
		/// </summary>
		private CMapBuilder toUnicodeMap;
		private int fontDescriptorObjectNumber;
		private int descendantFontObjectNumber;
		private int toUnicodeObjectNumber;
		private int toUnicodeLengthObjectNumber;
		private GlyphWidthMap glyphWidths;

		private readonly bool subset;

		public Type0FontObject(Font font, int embeddedFontReference, TFontSubset subsetFont, bool compress, bool unicode, EmbeddedFontData internalMetrics, FontStyle addedStyle, PdfResourceSet trace)
			: base(font, embeddedFontReference, compress, unicode, internalMetrics, addedStyle, trace)
		{
			glyphWidths = new GlyphWidthMap();

			subset = subsetFont == TFontSubset.Subset;
			toUnicodeMap = new CMapBuilder();
		}

		private static string GetEncodingName()
		{
			return PdfNames.GetString(TPdfToken.IdentityHName);
		}
		/// <summary>
		/// Writes the high byte first; for example, 0x0123 gives bytes 0x01, 0x23. Only the low 16
		/// bits survive, so 0x10203 gives 0x02, 0x03.
		/// </summary>
		internal static void WriteUInt16BigEndian(byte[] b, int index, int value)
		{
			b[index + 1] = (byte)value;
			b[index] = (byte)(value >> 8);
		}

		#region Abstract implementation
		internal override byte[] GetFontData(string s)
		{
			byte[] result = new byte[s.Length * 2];
			for (int i = 0; i < s.Length; i++)
			{
				int glyphIndex = fontFile.GetGlyphIndex(s[i], true);
				// The id written is the one MapGlyphId returns for the file's glyph index. It is
				// the same id IsGlyphInRange uses as the key for the width and ToUnicode entries.
				WriteUInt16BigEndian(result, i * 2, fontResource.MapGlyphId(glyphIndex));
			}
			return result;
		}

		public override float MeasureString(string s)
		{
			float result = 0f;
			int[] glyphs = new int[s.Length];
			bool[] subfontUsed = new bool[s.Length];

			for (int i = 0; i < glyphs.Length; i++)
			{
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
				glyphs[i] = fontFile.GetGlyphIndex(s[i], false);
			}
			return fontFile.GetTextGlyphs(s, glyphs);
		}
		#endregion

		#region PDF Generation
		public override void WriteFontReference(PdfWriter2 stream, PdfDrawContext xref)
		{
			base.WriteFontReference(stream, xref);
			fontDescriptorObjectNumber = xref.NewObjectNumber(stream); // FontDescriptor object.
			descendantFontObjectNumber = xref.NewObjectNumber(stream); //Descendants font object;
			toUnicodeObjectNumber = xref.NewObjectNumber(stream); //ToUnicode object;
			// The stream length gets its own object because it is known only after the ToUnicode
			// stream has been written.
			toUnicodeLengthObjectNumber = xref.NewObjectNumber(stream);
		}

		private void WriteWidths(PdfWriter2 stream)
		{
			PdfSaveState.WriteEntry(stream, TPdfToken.DWName, glyphWidths.GetDefaultWidth());
			PdfSaveState.WriteEntry(stream, TPdfToken.WName, glyphWidths.GetWidthsArray());
		}


		public override void WriteFontObject(PdfWriter2 stream, PdfDrawContext xref)
		{
			xref.SetObjectOffset(FontObjectNumber, stream);
			ObjectMarkers.BeginObject(stream, FontObjectNumber);
			PdfSaveState.BeginDictionary(stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.FontName));
			PdfSaveState.WriteEntry(stream, TPdfToken.SubtypeName, PdfNames.GetString(TPdfToken.Type0Name));
			// knownSubset is always true here, so the subset tag depends only on subset, and the
			// descriptor written below always carries a FontFile2 reference.
			PdfSaveState.WriteEntry(stream, TPdfToken.BaseFontName, BuildFontName(true, subset));
			PdfSaveState.WriteEntry(stream, TPdfToken.EncodingName, GetEncodingName());
			xref.SetObjectOffset(descendantFontObjectNumber, stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.DescendantFontsName, PdfNames.GetString(TPdfToken.OpenArray) + ObjectMarkers.GetReference(descendantFontObjectNumber) + PdfNames.GetString(TPdfToken.CloseArray));
			PdfSaveState.WriteEntry(stream, TPdfToken.ToUnicodeName, ObjectMarkers.GetReference(toUnicodeObjectNumber));
			PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);

			// The descendant CIDFontType2 follows directly; its DW and W entries come from the
			// widths collected by IsGlyphInRange.
			xref.SetObjectOffset(descendantFontObjectNumber, stream);
			ObjectMarkers.BeginObject(stream, descendantFontObjectNumber);
			PdfSaveState.BeginDictionary(stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.FontName));
			PdfSaveState.WriteEntry(stream, TPdfToken.SubtypeName, PdfNames.GetString(TPdfToken.CIDFontType2Name));
			PdfSaveState.WriteEntry(stream, TPdfToken.BaseFontName, BuildFontName(true, subset));
			PdfOperators.WriteLine(stream, PdfNames.GetString(TPdfToken.CIDSystemInfo));
			PdfOperators.WriteLine(stream, PdfNames.GetString(TPdfToken.CIDToGIDMap));
			WriteWidths(stream);

			xref.SetObjectOffset(fontDescriptorObjectNumber, stream);
			PdfSaveState.WriteEntry(stream, TPdfToken.FontDescriptorName, ObjectMarkers.GetReference(fontDescriptorObjectNumber));
			PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);

			WriteToUnicode(stream, xref);

			WriteFontDescriptor(stream, fontDescriptorObjectNumber, xref, true, subset);
		}

		private void WriteToUnicode(PdfWriter2 stream, PdfDrawContext xref)
		{
			xref.SetObjectOffset(toUnicodeObjectNumber, stream);
			ObjectMarkers.BeginObject(stream, toUnicodeObjectNumber);
			xref.SetObjectOffset(toUnicodeLengthObjectNumber, stream);
			StreamMarkers.BeginStream(stream, toUnicodeLengthObjectNumber, compressStreams);

			// The offset is taken after BeginStream, so the length counts only the data written
			// between here and streamLength.
			long streamOffset = stream.Position;
			bool oldCompress = stream.Compress;

			try
			{
				// The writer's compression setting is switched only for the stream body and
				// restored in finally. This way, a failure during writing doesn't leave later
				// objects with the wrong setting.
				stream.Compress = compressStreams;
				WriteToUnicodeData(stream);
			}
			finally
			{
				stream.Compress = oldCompress;
			}
			long streamLength = stream.Position;
			StreamMarkers.EndStream(stream);
			ObjectMarkers.EndObject(stream);


			xref.SetObjectOffset(toUnicodeLengthObjectNumber, stream);

			ObjectMarkers.BeginObject(stream, toUnicodeLengthObjectNumber);
			// The length object is written after the stream has ended, holding the byte count
			// measured above.
			PdfOperators.WriteLine(stream, (streamLength - streamOffset).ToString(CultureInfo.InvariantCulture));
			ObjectMarkers.EndObject(stream);
		}

		private void WriteToUnicodeData(PdfWriter2 stream)
		{
			string preData = PdfNames.GetString(TPdfToken.ToUnicodeData);
			preData = preData.Replace("\r", "");
			PdfOperators.WriteLine(stream, preData);
			PdfOperators.WriteLine(stream, toUnicodeMap.GetData());

			preData = PdfNames.GetString(TPdfToken.ToUnicodeData2);
			preData = preData.Replace("\r", "");
			PdfOperators.WriteLine(stream, preData);
		}

		#endregion

		#region FontCollector

		public override bool IsGlyphInRange(int c, int level)
		{
			bool knownGlyph = fontFile.HasGlyph(c);

			if (!knownGlyph)
			{
				EmbeddableFont font = GetFallbackFont(level);
				if (font != null && font.IsGlyphInRange(c, level + 1))
					return true;
			}
			// As in the single-byte font, level 0 records a character even without a glyph. The
			// width is read with the file's own glyph index but stored under the renumbered id.
			// For example, file glyph 36 renumbered to 3 stores glyph 36's width at key 3 and maps
			// 3 back to the character.
			if (knownGlyph || level == 0)
			{
				int originalGlyphIndex = fontFile.GetGlyphIndex(c, true);
				int metricsGlyphIndex = fontResource.MapGlyphId(originalGlyphIndex);
				glyphWidths.Add((char)metricsGlyphIndex, fontFile.GetGlyphWidth(originalGlyphIndex));
				toUnicodeMap.Add(metricsGlyphIndex, c);
			}
			return knownGlyph;
		}

		public override void AddUsedText(string s)
		{
			for (int i = 0; i < s.Length; i++)
			{
				IsGlyphInRange(s[i], 0);
			}
		}
		#endregion
	}
}
