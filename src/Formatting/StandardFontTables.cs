using System.Drawing;
using System.Collections.Generic;

namespace Formatting
{
	/// <summary>
	/// The standard PDF fonts a font is replaced with. The order is the one of StandardFontObject's metric tables.
	/// </summary>
	internal enum StandardFontKind
	{
		Times,
		Helvetica,
		Symbol,
		Courier
	}

	/// <summary>
	/// Widths (1/1000 of the font size) of the 256 codes of a standard font, used to place the glyphs one by one.
	/// </summary>
	internal class StandardFontMetrics
	{
		internal readonly int[] CharWidths;

		internal StandardFontMetrics(int[] aCharWidths)
		{
			CharWidths = aCharWidths;
		}
	}

	/// <summary>
	/// The widths of the standard fonts. They are read from the font this machine uses for the family the standard font
	/// stands for (Courier is fixed at 600).
	/// </summary>
	internal static class StandardFontTables
	{
		private static readonly Dictionary<string, int[]> cache = new Dictionary<string, int[]>();

		private static string FamilyName(StandardFontKind kind)
		{
			switch (kind)
			{
				case StandardFontKind.Times: return "Times New Roman";
				case StandardFontKind.Symbol: return "Symbol";
				case StandardFontKind.Courier: return "Courier New";
			}
			return "Arial";
		}

		internal static int[] GetCharWidths(StandardFontKind kind, FontStyle style)
		{
			string key = kind.ToString() + (int)style;
			lock (cache)
			{
				int[] result;
				if (cache.TryGetValue(key, out result)) return result;
				result = new int[256];
				TrueTypeFontFile ttf = null;
				if (kind != StandardFontKind.Courier)
				{
					using (Font font = new Font(FamilyName(kind), 10f, style))
					{
						byte[] data = FontFileLocator.ReadFontFile(font, PdfNames.GetString(FlexCel.Pdf.TPdfToken.LinuxFontFolder));
						if (data != null) ttf = new TrueTypeFontFile(data, font.Name, false);
					}
				}
				for (int i = 0; i < 256; i++)
				{
					if (ttf == null) { result[i] = 600; continue; }
					result[i] = (int)System.Math.Round(ttf.GetGlyphWidth(ttf.GetGlyphIndex(Support.Windows1252Codec.FromCp1252Mapped((byte)i), false)));
				}
				cache[key] = result;
				return result;
			}
		}

		internal static StandardFontMetrics GetMetrics(StandardFontKind kind, FontStyle style)
		{
			return new StandardFontMetrics(GetCharWidths(kind, style));
		}
	}

	/// <summary>
	/// Measures and places the glyphs of a font with a table of widths.
	/// </summary>
	internal static class GlyphMeasurer
	{
		private static float Width(int glyph, int[] widths, float unitsPerEm)
		{
			if (glyph < 0 || glyph >= widths.Length) return 0;
			return widths[glyph] * 1000f / unitsPerEm;
		}

		internal static float MeasureString(int[] glyphs, int[] widths, StandardFontMetrics metrics, float unitsPerEm, bool[] skip)
		{
			if (metrics != null) widths = metrics.CharWidths;
			float result = 0;
			for (int i = 0; i < glyphs.Length; i++)
			{
				if (skip != null && skip[i]) continue;
				result += Width(glyphs[i], widths, unitsPerEm);
			}
			return result;
		}

		internal static TextGlyph[] BuildGlyphs(string s, int[] glyphs, StandardFontMetrics metrics, float unitsPerEm)
		{
			TextGlyph[] result = new TextGlyph[glyphs.Length];
			for (int i = 0; i < glyphs.Length; i++)
			{
				result[i] = new TextGlyph(s[i], glyphs[i], metrics == null ? 0 : Width(glyphs[i], metrics.CharWidths, unitsPerEm));
			}
			return result;
		}
	}
}
