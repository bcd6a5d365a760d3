/*
 * Parses a TrueType font file held as a byte array, reading all values big-endian through U16, S16
 * and U32. The constructor reads the table directory, then head, hhea, maxp, hmtx, OS/2, post,
 * cmap and name into fields. Text is measured by mapping characters through charToGlyph and
 * scaling advance widths to 1/1000 of the font size. GetSubsetData builds a new font file holding
 * only the glyphs of a GlyphIdMap, renumbered; the parts of composite glyphs are added to that map
 * during the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// Reads the tables of a TrueType font file: metrics, the character map, glyph widths, and writes the subset of
	/// the glyphs a document uses.
	/// </summary>
	internal class TrueTypeFontFile
	{
		private readonly byte[] data;
		private readonly string fontName;
		private readonly Dictionary<string, int> tableOffsets = new Dictionary<string, int>();
		private readonly Dictionary<string, int> tableLengths = new Dictionary<string, int>();
		private readonly Dictionary<int, int> charToGlyph = new Dictionary<int, int>();
		private readonly bool symbolic;

		private int unitsPerEm;
		private int macStyle;
		private int indexToLocFormat;
		private short xMin, yMin, xMax, yMax;
		private int ascender, descender, lineGap, numberOfHMetrics, numGlyphs;
		private int capHeight, weightClass, underlinePosition;
		private float italicAngle;
		private bool fixedPitch;
		private int[] advanceWidths;
		private string postScriptName;

		internal TrueTypeFontFile(byte[] fontData, string aFontName, bool unicode)
		{
			data = fontData;
			fontName = aFontName;
			// Fewer than 12 bytes cannot hold the offset table header.
			if (data == null || data.Length < 12) PdfMessages.ThrowException(PdfErr.ErrInvalidFont, aFontName);
			int numTables = U16(4);
			for (int i = 0; i < numTables; i++)
			{
				// Each table record is 16 bytes after the 12-byte header: tag, checksum, offset,
				// length. A repeated tag keeps its last record.
				int rec = 12 + 16 * i;
				string tag = Encoding.ASCII.GetString(data, rec, 4);
				tableOffsets[tag] = (int)U32(rec + 8);
				tableLengths[tag] = (int)U32(rec + 12);
			}
			if (!tableOffsets.ContainsKey("head") || !tableOffsets.ContainsKey("cmap") || !tableOffsets.ContainsKey("hmtx")) PdfMessages.ThrowException(PdfErr.ErrInvalidFont, aFontName);

			int head = tableOffsets["head"];
			// head holds unitsPerEm at 18, the bounding box at 36 to 42, macStyle at 44 and
			// indexToLocFormat at 50 (0 means 16-bit loca offsets stored halved, 1 means 32-bit).
			unitsPerEm = U16(head + 18);
			xMin = S16(head + 36); yMin = S16(head + 38); xMax = S16(head + 40); yMax = S16(head + 42);
			macStyle = U16(head + 44);
			indexToLocFormat = S16(head + 50);

			int hhea = tableOffsets["hhea"];
			ascender = S16(hhea + 4); descender = S16(hhea + 6); lineGap = S16(hhea + 8);
			// numberOfHMetrics is at hhea+34 and numGlyphs at maxp+4.
			numberOfHMetrics = U16(hhea + 34);
			numGlyphs = U16(tableOffsets["maxp"] + 4);

			int hmtx = tableOffsets["hmtx"];
			advanceWidths = new int[numGlyphs];
			for (int i = 0; i < numGlyphs; i++)
			{
				// hmtx has numberOfHMetrics advance and side bearing pairs; later glyphs reuse the
				// last advance. With numberOfHMetrics 3, glyph 5 reads the record at hmtx+8.
				advanceWidths[i] = U16(hmtx + 4 * Math.Min(i, numberOfHMetrics - 1));
			}

			capHeight = ascender;
			int os2;
			if (tableOffsets.TryGetValue("OS/2", out os2))
			{
				weightClass = U16(os2 + 4);
				// sCapHeight at offset 88 exists only from OS/2 version 2, and a length of at
				// least 90 keeps both bytes inside the table; otherwise capHeight stays the
				// ascender.
				if (U16(os2) >= 2 && tableLengths["OS/2"] >= 90) capHeight = S16(os2 + 88);
			}
			int post;
			if (tableOffsets.TryGetValue("post", out post))
			{
				// italicAngle is 16.16 fixed point: -12 with fraction 0x8000 gives -11.5.
				italicAngle = S16(post + 4) + U16(post + 6) / 65536f;
				underlinePosition = S16(post + 8);
				fixedPitch = U32(post + 12) != 0;
			}
			symbolic = ReadCmap();
			// Name 6 is the PostScript name; without one, the given font name minus its spaces is
			// used.
			postScriptName = ReadName(6);
			if (postScriptName == null) postScriptName = fontName.Replace(" ", string.Empty);
		}

		#region Reading
		private int U16(int pos) { return (data[pos] << 8) | data[pos + 1]; }
		private short S16(int pos) { return (short)U16(pos); }
		private uint U32(int pos) { return (uint)((data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3]); }

		/// <summary>
		/// Reads the unicode (or else the symbol) character map. Returns true when the font is a symbol font.
		/// </summary>
		private bool ReadCmap()
		{
			int cmap = tableOffsets["cmap"];
			int count = U16(cmap + 2);
			int best = -1; int bestRank = 0; bool isSymbol = false;
			for (int i = 0; i < count; i++)
			{
				int rec = cmap + 4 + 8 * i;
				int platform = U16(rec), encoding = U16(rec + 2);
				int sub = cmap + (int)U32(rec + 4);
				int format = U16(sub);
				int rank = 0;
				// Format 12 Unicode subtables rank 4, format 4 Unicode rank 3 and format 4 symbol
				// (3,0) rank 2; other subtables are ignored, and isSymbol follows the chosen one.
				if (format == 12 && (platform == 3 && encoding == 10 || platform == 0)) rank = 4;
				else if (format == 4 && (platform == 3 && encoding == 1 || platform == 0)) rank = 3;
				else if (format == 4 && platform == 3 && encoding == 0) rank = 2;
				if (rank > bestRank) { bestRank = rank; best = sub; isSymbol = platform == 3 && encoding == 0; }
			}
			// With no usable subtable the map stays empty and the font counts as not symbolic.
			if (best < 0) return false;
			if (U16(best) == 4)
			{
				int segX2 = U16(best + 6);
				// Format 4 keeps four arrays of segX2 bytes: endCode from offset 14, then a 2-byte
				// pad, startCode, idDelta and idRangeOffset.
				int ends = best + 14, starts = ends + segX2 + 2, deltas = starts + segX2, rangeOffsets = deltas + segX2;
				for (int s = 0; s < segX2 / 2; s++)
				{
					int end = U16(ends + 2 * s), start = U16(starts + 2 * s), delta = S16(deltas + 2 * s), ro = U16(rangeOffsets + 2 * s);
					// Stopping at 0xFFFF skips the closing sentinel segment.
					for (int c = start; c <= end && c != 0xFFFF; c++)
					{
						int g;
						// With no range offset the glyph is code plus delta modulo 65536: start
						// 0x20, delta -29 and code 0x41 give glyph 36.
						if (ro == 0) g = (c + delta) & 0xFFFF;
						else
						{
							// idRangeOffset counts from its own slot, so the glyph number sits ro
							// + 2 × (c − start) bytes after it; a read past the data gives 0.
							int gpos = rangeOffsets + 2 * s + ro + 2 * (c - start);
							g = gpos + 1 < data.Length ? U16(gpos) : 0;
							if (g != 0) g = (g + delta) & 0xFFFF;
						}
						// Glyph 0 and glyph numbers past numGlyphs are not stored, so such
						// characters later resolve to glyph 0.
						if (g != 0 && g < numGlyphs) charToGlyph[c] = g;
					}
				}
			}
			else
			{
				// Format 12 has numGroups at 12 and 12-byte groups from 16: first code, last code,
				// first glyph.
				uint groups = U32(best + 12);
				for (uint i = 0; i < groups; i++)
				{
					int rec = best + 16 + 12 * (int)i;
					uint start = U32(rec), end = U32(rec + 4), glyph = U32(rec + 8);
					for (uint c = start; c <= end && c < 0x110000; c++)
					{
						if (glyph + c - start < numGlyphs) charToGlyph[(int)c] = (int)(glyph + c - start);
					}
				}
			}
			return isSymbol;
		}

		private string ReadName(int nameId)
		{
			int name;
			if (!tableOffsets.TryGetValue("name", out name)) return null;
			// Name records are 12 bytes from offset 6 (platform, encoding, language, name ID,
			// length, offset); string offsets count from the storage offset at +4.
			int count = U16(name + 2), strings = name + U16(name + 4);
			string result = null;
			for (int i = 0; i < count; i++)
			{
				int rec = name + 6 + 12 * i;
				int platform = U16(rec), id = U16(rec + 6), len = U16(rec + 8), off = U16(rec + 10);
				if (id != nameId) continue;
				// The first Windows or Unicode record wins at once, as UTF-16BE; a Macintosh
				// record is kept, as ASCII, only in case no such record follows.
				if (platform == 3 || platform == 0) return Encoding.BigEndianUnicode.GetString(data, strings + off, len);
				if (platform == 1 && result == null) result = Encoding.ASCII.GetString(data, strings + off, len);
			}
			return result;
		}

		internal string GetFamilyName()
		{
			return ReadName(1);
		}

		internal bool IsBold { get { return (macStyle & 1) != 0 || weightClass >= 600; } }
		internal bool IsItalic { get { return (macStyle & 2) != 0 || italicAngle != 0; } }
		#endregion

		#region Metrics
		internal string GetPostScriptName() { return postScriptName.Replace(" ", string.Empty); }
		internal int GetUnitsPerEm() { return unitsPerEm; }
		internal int GetAscender() { return ascender; }
		internal int GetDescender() { return descender; }
		internal int GetLineGap() { return lineGap; }
		internal int GetCapHeight() { return capHeight; }
		internal float GetItalicAngle() { return italicAngle; }
		internal int GetUnderlinePosition() { return underlinePosition; }
		internal FontBoundingBox GetBoundingBox() { return new FontBoundingBox(xMin, yMin, xMax, yMax); }

		internal string GetFontKey()
		{
			// Adding the file length makes two fonts with the same PostScript name but different
			// data get different keys.
			return GetPostScriptName() + "|" + data.Length.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The flags of the PDF font descriptor (PDF reference, 9.8.2).
		/// </summary>
		internal int GetFlags()
		{
			// Descriptor bits: 4 symbolic or 32 nonsymbolic, 1 fixed pitch, 64 italic, 0x40000
			// force bold; FontFlagConverter.GetStyle reads back the last two.
			int result = symbolic ? 4 : 32;
			if (fixedPitch) result |= 1;
			if (IsItalic) result |= 64;
			if (IsBold) result |= 0x40000;
			return result;
		}

		internal bool MustEmbed(TFontEmbed embed)
		{
			return embed == TFontEmbed.Embed || (symbolic && embed == TFontEmbed.OnlySymbolFonts);
		}
		#endregion

		#region Glyphs
		internal bool HasGlyph(int c)
		{
			// Symbol fonts keep their codes at 0xF000 plus the low byte, so 0x41 is also looked up
			// as 0xF041.
			return charToGlyph.ContainsKey(c) || (symbolic && charToGlyph.ContainsKey(0xF000 + (c & 0xFF)));
		}

		/// <summary>
		/// The glyph of a character. A symbol font has its characters at 0xF000 + code when useSymbolArea is true.
		/// </summary>
		internal int GetGlyphIndex(int c, bool useSymbolArea)
		{
			int g;
			if (charToGlyph.TryGetValue(c, out g)) return g;
			// Unlike HasGlyph, this also tries the symbol area for a non-symbol font when
			// useSymbolArea is set; a miss returns 0, the .notdef glyph.
			if ((symbolic || useSymbolArea) && charToGlyph.TryGetValue(0xF000 + (c & 0xFF), out g)) return g;
			return 0;
		}

		internal int CharToGlyph(int charCode, bool useSymbolArea)
		{
			return GetGlyphIndex(charCode, useSymbolArea);
		}

		/// <summary>
		/// Advance width of a glyph, in 1/1000 of the font size.
		/// </summary>
		internal float GetGlyphWidth(int glyph)
		{
			// Out-of-range glyphs are measured as glyph 0; an advance of 1229 with 2048 units per
			// em gives 600.
			if (glyph < 0 || glyph >= numGlyphs) glyph = 0;
			return advanceWidths[glyph] * 1000f / unitsPerEm;
		}

		internal float MeasureString(int[] glyphs, bool[] skip)
		{
			float result = 0;
			for (int i = 0; i < glyphs.Length; i++)
			{
				// Entries marked true in skip are left out; skip must then be at least as long as
				// glyphs.
				if (skip != null && skip[i]) continue;
				result += GetGlyphWidth(glyphs[i]);
			}
			return result;
		}

		internal TextGlyph[] GetTextGlyphs(string s, int[] glyphs)
		{
			TextGlyph[] result = new TextGlyph[glyphs.Length];
			for (int i = 0; i < glyphs.Length; i++)
			{
				// s[i] is paired with glyphs[i], so s needs at least as many characters.
				result[i] = new TextGlyph(s[i], glyphs[i], GetGlyphWidth(glyphs[i]));
			}
			return result;
		}
		#endregion

		#region Subset
		private int GlyphOffset(int glyph)
		{
			int loca = tableOffsets["loca"];
			// Short offsets are stored halved and doubled here; the entry of glyph + 1 gives the
			// end of the glyph.
			return indexToLocFormat == 0 ? U16(loca + 2 * glyph) * 2 : (int)U32(loca + 4 * glyph);
		}

		/// <summary>
		/// Returns the font file with only the glyphs of the map, numbered as the map says. A null map returns the whole file.
		/// Composite glyphs add their parts to the map.
		/// </summary>
		internal byte[] GetSubsetData(GlyphIdMap glyphMap)
		{
			// Fonts without glyf and loca outlines are returned whole.
			if (glyphMap == null || !tableOffsets.ContainsKey("glyf") || !tableOffsets.ContainsKey("loca")) return data;

			int glyf = tableOffsets["glyf"];
			List<int> newToOld = new List<int>();
			// New numbers must run from 0 to Count − 1, each once; an unused number stays -1 and
			// becomes an empty glyph.
			foreach (KeyValuePair<int, int> kv in glyphMap) newToOld.Add(-1);
			foreach (KeyValuePair<int, int> kv in glyphMap) newToOld[kv.Value] = kv.Key;

			MemoryStream glyfData = new MemoryStream();
			List<int> locations = new List<int>();
			// Count is read on each pass because RemapComposite can append components, which this
			// loop then copies too.
			for (int n = 0; n < newToOld.Count; n++)
			{
				// Each location is recorded before the skip checks, so a missing or empty glyph
				// gets zero length.
				locations.Add((int)glyfData.Length);
				int old = newToOld[n];
				if (old < 0 || old >= numGlyphs) continue;
				int start = GlyphOffset(old), len = GlyphOffset(old + 1) - start;
				if (len <= 0) continue;
				byte[] g = new byte[len];
				Array.Copy(data, glyf + start, g, 0, len);
				// A negative contour count marks a composite glyph, whose component numbers must
				// be rewritten.
				if ((short)((g[0] << 8) | g[1]) < 0) RemapComposite(g, glyphMap, newToOld);
				// Every glyph is padded to a multiple of 4 bytes after it.
				glyfData.Write(g, 0, len);
				while (glyfData.Length % 4 != 0) glyfData.WriteByte(0);
			}
			// The closing entry ends the last glyph, giving loca count + 1 entries.
			locations.Add((int)glyfData.Length);
			int count = newToOld.Count;

			SortedDictionary<string, byte[]> tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
			// The hinting tables, OS/2 and name are copied unchanged when present.
			foreach (string keep in new string[] { "cvt ", "fpgm", "prep", "OS/2", "name" })
			{
				if (tableOffsets.ContainsKey(keep)) tables[keep] = CopyTable(keep);
			}
			byte[] head = CopyTable("head");
			// checkSumAdjustment is zeroed before WriteFontFile sums the file, and
			// indexToLocFormat becomes 1 because loca is written with 32-bit offsets.
			Put32(head, 8, 0); Put16(head, 50, 1);
			tables["head"] = head;
			byte[] hhea = CopyTable("hhea");
			// Every new glyph gets a full advance and side bearing pair, so numberOfHMetrics
			// equals the glyph count.
			Put16(hhea, 34, count);
			tables["hhea"] = hhea;
			byte[] maxp = CopyTable("maxp");
			Put16(maxp, 4, count);
			tables["maxp"] = maxp;
			byte[] post = new byte[32];
			Array.Copy(data, tableOffsets["post"], post, 0, 32);
			// Only the 32-byte post header is kept, with version 3.0, which holds no glyph names.
			Put32(post, 0, 0x00030000);
			tables["post"] = post;

			byte[] hmtx = new byte[count * 4];
			byte[] loca = new byte[(count + 1) * 4];
			int hmtxPos = tableOffsets["hmtx"];
			for (int n = 0; n < count; n++)
			{
				// New numbers with no old glyph take the metrics of glyph 0.
				int old = Math.Max(0, newToOld[n]);
				Put16(hmtx, 4 * n, advanceWidths[Math.Min(old, numGlyphs - 1)]);
				// Past the full records, side bearings sit in a 2-byte array: with
				// numberOfHMetrics 3, old glyph 5 reads hmtx + 12 + 4.
				int lsbPos = old < numberOfHMetrics ? hmtxPos + 4 * old + 2 : hmtxPos + 4 * numberOfHMetrics + 2 * (old - numberOfHMetrics);
				Put16(hmtx, 4 * n + 2, U16(lsbPos));
			}
			for (int n = 0; n <= count; n++) Put32(loca, 4 * n, (uint)locations[n]);
			tables["hmtx"] = hmtx;
			tables["loca"] = loca;
			tables["glyf"] = glyfData.ToArray();
			tables["cmap"] = BuildCmap(glyphMap);

			return WriteFontFile(tables);
		}

		private void RemapComposite(byte[] g, GlyphIdMap glyphMap, List<int> newToOld)
		{
			// A composite glyph's components start after its 10-byte header.
			int pos = 10;
			while (true)
			{
				int flags = (g[pos] << 8) | g[pos + 1];
				int old = (g[pos + 2] << 8) | g[pos + 3];
				int mapped;
				// A component not yet in the map gets the next free number and is appended to
				// newToOld; the caller's map is changed too.
				if (!glyphMap.TryGetValue(old, out mapped))
				{
					mapped = glyphMap.Count;
					glyphMap.Add(old, mapped);
					newToOld.Add(old);
				}
				Put16(g, pos + 2, mapped);
				// Flags and glyph index take 4 bytes, then two word arguments (bit 1) or two byte
				// arguments; then one, two or four F2Dot14 scale values (bits 0x8, 0x40, 0x80).
				// Bit 0x20 says another component follows.
				pos += 4 + ((flags & 1) != 0 ? 4 : 2);
				if ((flags & 8) != 0) pos += 2;
				else if ((flags & 0x40) != 0) pos += 4;
				else if ((flags & 0x80) != 0) pos += 8;
				if ((flags & 0x20) == 0) break;
			}
		}

		/// <summary>
		/// A (3,1) format 4 character map from the characters of the old font to the new glyph numbers.
		/// </summary>
		private byte[] BuildCmap(GlyphIdMap glyphMap)
		{
			SortedDictionary<int, int> map = new SortedDictionary<int, int>();
			foreach (KeyValuePair<int, int> kv in charToGlyph)
			{
				int mapped;
				// Only BMP characters whose old glyph is in the subset are mapped; 0xFFFF is kept
				// for the sentinel.
				if (kv.Key < 0xFFFF && glyphMap.TryGetValue(kv.Value, out mapped)) map[kv.Key] = mapped;
			}
			List<int[]> segments = new List<int[]>();
			foreach (KeyValuePair<int, int> kv in map)
			{
				int[] last = segments.Count > 0 ? segments[segments.Count - 1] : null;
				// A segment grows while both the code and the glyph go up by one, so one idDelta
				// serves it: A→5, B→6, C→7 become one segment from 0x41 to 0x43.
				if (last != null && last[1] + 1 == kv.Key && last[2] + kv.Key - last[0] == kv.Value) last[1] = kv.Key;
				else segments.Add(new int[] { kv.Key, kv.Key, kv.Value });
			}
			// Format 4 must end with a 0xFFFF segment.
			segments.Add(new int[] { 0xFFFF, 0xFFFF, 1 });
			int segX2 = segments.Count * 2;
			// 14 header bytes and the 2-byte pad, plus four 2-byte entries per segment;
			// idRangeOffset stays zero.
			int len = 16 + segments.Count * 8;
			byte[] result = new byte[12 + len];
			// One encoding record at platform 3, encoding 0 for symbol fonts and 1 otherwise,
			// pointing at the subtable at offset 12.
			Put16(result, 2, 1); Put16(result, 4, symbolic ? 3 : 3); Put16(result, 6, symbolic ? 0 : 1); Put32(result, 8, 12);
			int t = 12;
			Put16(result, t, 4); Put16(result, t + 2, len); Put16(result, t + 6, segX2);
			int searchRange = 2; int entrySelector = 0;
			// searchRange is twice the largest power of two not above the segment count: 5
			// segments give searchRange 8, entrySelector 2 and rangeShift 2.
			while (searchRange * 2 <= segX2) { searchRange *= 2; entrySelector++; }
			Put16(result, t + 8, searchRange); Put16(result, t + 10, entrySelector); Put16(result, t + 12, segX2 - searchRange);
			for (int s = 0; s < segments.Count; s++)
			{
				Put16(result, t + 14 + 2 * s, segments[s][1]);
				Put16(result, t + 16 + segX2 + 2 * s, segments[s][0]);
				// idDelta is stored modulo 65536, so glyph numbers below the codes wrap around.
				Put16(result, t + 16 + 2 * segX2 + 2 * s, (segments[s][2] - segments[s][0]) & 0xFFFF);
			}
			return result;
		}

		private byte[] CopyTable(string tag)
		{
			byte[] result = new byte[tableLengths[tag]];
			Array.Copy(data, tableOffsets[tag], result, 0, result.Length);
			return result;
		}

		private static void Put16(byte[] b, int pos, int value) { b[pos] = (byte)(value >> 8); b[pos + 1] = (byte)value; }
		private static void Put32(byte[] b, int pos, uint value) { Put16(b, pos, (int)(value >> 16)); Put16(b, pos + 2, (int)(value & 0xFFFF)); }

		private static uint CheckSum(byte[] b)
		{
			uint sum = 0;
			for (int i = 0; i < b.Length; i += 4)
			{
				uint v = 0;
				// The sum adds big-endian 32-bit words, padding the last with zeros, and wraps on
				// overflow.
				for (int k = 0; k < 4; k++) v = (v << 8) | (i + k < b.Length ? b[i + k] : 0u);
				sum += v;
			}
			return sum;
		}

		private static byte[] WriteFontFile(SortedDictionary<string, byte[]> tables)
		{
			int n = tables.Count;
			int searchRange = 1, entrySelector = 0;
			while (searchRange * 2 <= n) { searchRange *= 2; entrySelector++; }
			byte[] header = new byte[12 + 16 * n];
			// With 10 tables: searchRange 8 × 16 = 128, entrySelector 3, rangeShift 32.
			Put32(header, 0, 0x00010000); Put16(header, 4, n); Put16(header, 6, searchRange * 16); Put16(header, 8, entrySelector); Put16(header, 10, n * 16 - searchRange * 16);
			MemoryStream body = new MemoryStream();
			int i = 0; int headPos = -1;
			// The sorted dictionary writes the table records in ascending tag order, and each
			// table is padded to 4 bytes.
			foreach (KeyValuePair<string, byte[]> kv in tables)
			{
				int rec = 12 + 16 * i;
				Encoding.ASCII.GetBytes(kv.Key, 0, 4, header, rec);
				Put32(header, rec + 4, CheckSum(kv.Value));
				Put32(header, rec + 8, (uint)(header.Length + body.Length));
				Put32(header, rec + 12, (uint)kv.Value.Length);
				if (kv.Key == "head") headPos = (int)(header.Length + body.Length);
				body.Write(kv.Value, 0, kv.Value.Length);
				while (body.Length % 4 != 0) body.WriteByte(0);
				i++;
			}
			byte[] result = new byte[header.Length + body.Length];
			Array.Copy(header, result, header.Length);
			Array.Copy(body.ToArray(), 0, result, header.Length, (int)body.Length);
			// checkSumAdjustment is set so the sum of the whole file equals the constant the
			// TrueType format requires.
			if (headPos >= 0) Put32(result, headPos + 8, 0xB1B0AFBA - CheckSum(result));
			return result;
		}
		#endregion
	}

	/// <summary>
	/// Maps the glyphs of a font to the glyphs of its subset.
	/// </summary>
	internal class GlyphIdMap : Dictionary<int, int>
	{
	}

	/// <summary>
	/// A glyph of a text: the character, its glyph in the font and its advance width in 1/1000 of the font size.
	/// </summary>
	internal struct TextGlyph
	{
		internal readonly char Character;
		internal readonly int Glyph;
		internal readonly float Width;

		internal TextGlyph(char aCharacter, int aGlyph, float aWidth)
		{
			Character = aCharacter;
			Glyph = aGlyph;
			Width = aWidth;
		}
	}

	/// <summary>
	/// The bounding box of all the glyphs of a font, in font units.
	/// </summary>
	internal struct FontBoundingBox
	{
		private readonly int xMin, yMin, xMax, yMax;

		internal FontBoundingBox(int aXMin, int aYMin, int aXMax, int aYMax)
		{
			xMin = aXMin; yMin = aYMin; xMax = aXMax; yMax = aYMax;
		}

		internal string ToPdfString(int unitsPerEm)
		{
			return Scale(xMin, unitsPerEm) + " " + Scale(yMin, unitsPerEm) + " " + Scale(xMax, unitsPerEm) + " " + Scale(yMax, unitsPerEm);
		}

		private static string Scale(int value, int unitsPerEm)
		{
			// Font units become 1/1000 of the em, rounded: -1361 with 2048 units per em gives
			// -665.
			return ((int)Math.Round(value * 1000f / unitsPerEm)).ToString(CultureInfo.InvariantCulture);
		}
	}
}
