/*
 * Reads the child elements of a font or rPr element into a TFlxFont that the caller supplies;
 * FontWriter writes the same elements. Each child is named by its local name, and its setting is
 * usually held in a val attribute. Flags are added to a Style that starts empty. A color child is
 * read through ReadColor, which is internal and can also be used by other readers.
 */
using System;
using System.Globalization;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Reads the children of an OpenXml font element (styles) or rPr element (rich text runs) into a font; the reverse of FontWriter.
	/// </summary>
	internal static class FontRecordReader
	{
		/// <summary>
		/// The index in this array is the TFlxUnderline value. An unknown val makes IndexOf return
		/// -1, and Math.Max turns that into 0, so the font has no underline.
		/// </summary>
		private static readonly string[] UnderlineNames = { "none", "single", "double", "singleAccounting", "doubleAccounting" };

		internal static void ReadFont(WorkbookReader reader, TFlxFont font)
		{
			// Only Style is reset here. Name, size, color and the other properties keep the
			// caller's values when their child element is absent.
			font.Style = TFlxFontStyles.None;
			if (reader.IsEmptyElement())
			{
				reader.NextTag();
				return;
			}
			string startTag = reader.GetStartTag();
			if (!reader.NextTag()) return;
			while (!reader.IsEndTag(startTag))
			{
				// Read once for each child before the switch. It is null when the child has no
				// val, and the flag and color children ignore it.
				string val = reader.GetAttribute("val");
				switch (reader.GetLocalName())
				{
					case "name":
					case "rFont": font.Name = val; break;
					case "charset": font.CharSet = Convert.ToByte(val, CultureInfo.InvariantCulture); break;
					case "family": font.Family = Convert.ToByte(val, CultureInfo.InvariantCulture); break;
					case "b": SetFlag(reader, font, TFlxFontStyles.Bold); break;
					case "i": SetFlag(reader, font, TFlxFontStyles.Italic); break;
					case "strike": SetFlag(reader, font, TFlxFontStyles.StrikeOut); break;
					case "outline": SetFlag(reader, font, TFlxFontStyles.Outline); break;
					case "shadow": SetFlag(reader, font, TFlxFontStyles.Shadow); break;
					case "condense": SetFlag(reader, font, TFlxFontStyles.Condense); break;
					case "extend": SetFlag(reader, font, TFlxFontStyles.Extend); break;
					case "color": font.Color = ReadColor(reader); break;
					// A val of 10.5 gives Size20 210, and 11 gives 220, rounded to the nearest
					// twentieth of a point.
					case "sz": font.Size20 = (int)Math.Round(Convert.ToDouble(val, CultureInfo.InvariantCulture) * 20); break;
					// A u element without val means single underline.
					case "u": font.Underline = (TFlxUnderline)Math.Max(0, Array.IndexOf(UnderlineNames, val == null ? "single" : val)); break;
					case "vertAlign":
						if (val == "superscript") font.Style |= TFlxFontStyles.Superscript;
						else if (val == "subscript") font.Style |= TFlxFontStyles.Subscript;
						break;
					case "scheme": font.Scheme = val == "major" ? TFontScheme.Major : val == "minor" ? TFontScheme.Minor : TFontScheme.None; break;
				}
				reader.FinishTag();
			}
		}

		private static void SetFlag(WorkbookReader reader, TFlxFont font, TFlxFontStyles flag)
		{
			// A missing val counts as true, which is how FontWriter writes every flag: as an empty
			// element.
			if (reader.GetAttributeBool("val", true)) font.Style |= flag;
		}

		internal static TExcelColor ReadColor(WorkbookReader reader)
		{
			string rgb = reader.GetAttribute("rgb");
			if (rgb != null)
			{
				uint argb = Convert.ToUInt32(rgb, 16);
				// An rgb of "FF336699" gives alpha 0xFF, red 0x33, green 0x66 and blue 0x99.
				return TExcelColor.FromArgb((int)(argb >> 24), (int)(argb >> 16) & 0xFF, (int)(argb >> 8) & 0xFF, (int)argb & 0xFF);
			}
			// rgb takes priority over theme, and theme over indexed. With none of the three the
			// color is automatic, which matches the auto element that FontWriter writes.
			int theme = reader.GetAttributeInt("theme", -1);
			if (theme >= 0) return TExcelColor.FromTheme((TThemeColor)theme, reader.GetAttributeAsDouble("tint", 0));
			int indexed = reader.GetAttributeInt("indexed", -1);
			if (indexed >= 0) return TExcelColor.FromBiff8ColorIndex(indexed);
			return TExcelColor.Automatic;
		}
	}
}
