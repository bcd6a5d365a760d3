/*
 * Writes a TFlxFont as the child elements that FontRecordReader reads back. Each setting becomes
 * an element with a val attribute, and each style flag becomes an empty element. Elements are
 * written in a fixed order. Defaults are left out for charset, family, underline, vertAlign and
 * scheme. Name, color and sz are written every time.
 */
using System.Globalization;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Writes a font as the children of an OpenXml font element (styles) or rPr element (rich text runs).
	/// </summary>
	internal static class FontWriter
	{
		/// <summary>
		/// The index in this array is the TFlxUnderline value. The null at index 0 is never
		/// written, because WriteFont skips None.
		/// </summary>
		private static readonly string[] UnderlineNames = { null, "single", "double", "singleAccounting", "doubleAccounting" };

		/// <summary>isStyleFont: the font of styles.xml names its typeface with "name", a rich text run with "rFont".</summary>
		internal static void WriteFont(ZipPackageWriter wr, TFlxFont font, bool isStyleFont)
		{
			WriteValue(wr, isStyleFont ? "name" : "rFont", font.Name);
			// A charset or family of 0 writes nothing, so reading the font back leaves those
			// properties as they were.
			if (font.CharSet != 0) WriteValue(wr, "charset", font.CharSet.ToString(CultureInfo.InvariantCulture));
			if (font.Family != 0) WriteValue(wr, "family", font.Family.ToString(CultureInfo.InvariantCulture));
			WriteFlag(wr, "b", font.Style, TFlxFontStyles.Bold);
			WriteFlag(wr, "i", font.Style, TFlxFontStyles.Italic);
			WriteFlag(wr, "strike", font.Style, TFlxFontStyles.StrikeOut);
			WriteFlag(wr, "outline", font.Style, TFlxFontStyles.Outline);
			WriteFlag(wr, "shadow", font.Style, TFlxFontStyles.Shadow);
			WriteFlag(wr, "condense", font.Style, TFlxFontStyles.Condense);
			WriteFlag(wr, "extend", font.Style, TFlxFontStyles.Extend);
			WriteColor(wr, font.Color);
			// Size20 220 writes "11" and 210 writes "10.5". The invariant culture keeps the
			// decimal point a dot.
			WriteValue(wr, "sz", (font.Size20 / 20d).ToString(CultureInfo.InvariantCulture));
			if (font.Underline != TFlxUnderline.None) WriteValue(wr, "u", UnderlineNames[(int)font.Underline]);
			// If both flags are set, superscript wins, so only one vertAlign element is written.
			if ((font.Style & TFlxFontStyles.Superscript) != 0) WriteValue(wr, "vertAlign", "superscript");
			else if ((font.Style & TFlxFontStyles.Subscript) != 0) WriteValue(wr, "vertAlign", "subscript");
			// Any scheme other than None and Major is written as minor.
			if (font.Scheme != TFontScheme.None) WriteValue(wr, "scheme", font.Scheme == TFontScheme.Major ? "major" : "minor");
		}

		private static void WriteValue(ZipPackageWriter wr, string localName, string value)
		{
			wr.WriteStartElement(localName);
			wr.WriteAttribute("val", value);
			wr.WriteEndElement();
		}

		private static void WriteFlag(ZipPackageWriter wr, string localName, TFlxFontStyles style, TFlxFontStyles flag)
		{
			// A clear flag writes nothing. A set flag writes an element with no val, which
			// FontRecordReader reads as true.
			if ((style & flag) == 0) return;
			wr.WriteStartElement(localName);
			wr.WriteEndElement();
		}

		private static void WriteColor(ZipPackageWriter wr, TExcelColor color)
		{
			// A color element is always written. A color type not listed here writes auto="true",
			// which the reader turns back into TExcelColor.Automatic.
			wr.WriteStartElement("color");
			switch (color.ColorType)
			{
				case TColorType.RGB:
					// The color is written as eight hex digits in alpha, red, green, blue order,
					// the order that ReadColor splits apart.
					wr.WriteAttribute("rgb", ((uint)color.RGB).ToString("X8", CultureInfo.InvariantCulture));
					break;
				case TColorType.Theme:
					wr.WriteAttribute("theme", (int)color.Theme);
					if (color.Tint != 0) wr.WriteAttribute("tint", color.Tint);
					break;
				case TColorType.Indexed:
					wr.WriteAttribute("indexed", color.Index + 7);
					break;
				default:
					wr.WriteAttribute("auto", true);
					break;
			}
			wr.WriteEndElement();
		}
	}
}
