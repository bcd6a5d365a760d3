/*
 * Builds the OpenXml theme package of a workbook through a ZipPackageWriter, reading the theme
 * data from the workbook model's ThemeRecord. Call WriteHeaders first: it links the package to a
 * theme manager part, links that part to the theme part, writes the manager's empty root and opens
 * the theme root without closing it. WriteBaseTheme then writes themeElements, with the font
 * scheme and the format scheme. WriteExtraInfo adds the trailing empty elements and, when asked,
 * closes the root. WriteBaseTheme and WriteExtraInfo write into whatever element is open on the
 * writer, so they depend on WriteHeaders coming first.
 */
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Writes the theme of a workbook as OpenXml.
	/// </summary>
	internal class ThemeWriter
	{
		private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
		private const string OfficeDocumentRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
		private const string ThemeRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme";
		private const string ManagerPart = "/theme/theme/themeManager.xml";
		private const string ThemePart = "/theme/theme/theme1.xml";

		private ZipPackageWriter writer;
		private ExcelFile workbook;
		private SheetHost host;

		internal ThemeWriter(ZipPackageWriter aWriter, ExcelFile aWorkbook, SheetHost aHost)
		{
			writer = aWriter;
			workbook = aWorkbook;
			host = aHost;
		}

		/// <summary>
		/// A theme package (as an xls file keeps it): the theme manager the package points to, the theme it points to,
		/// and the start of the theme.
		/// </summary>
		internal void WriteHeaders()
		{
			writer.AddRelationship("/", ManagerPart, OfficeDocumentRelationship, "rId1");
			// The target "theme1.xml" is relative to the manager part, so it resolves to
			// ThemePart. The id rId1 is used twice without conflict because each relationship
			// belongs to a different source part.
			writer.AddRelationship(ManagerPart, "theme1.xml", ThemeRelationship, "rId1");
			writer.CreatePart(ManagerPart, "application/vnd.openxmlformats-officedocument.themeManager+xml");
			writer.WriteStartRoot("themeManager", "a", DrawingNamespace);
			writer.WriteEndRoot();

			writer.CreatePart(ThemePart, "application/vnd.openxmlformats-officedocument.theme+xml");
			writer.WriteStartRoot("theme", "a", DrawingNamespace);
			// The theme root stays open here, so its name attribute goes in before any child
			// element is written.
			writer.WriteAttribute("name", "Office Theme");
		}

		/// <summary>The fonts and the fill, line and effect styles of the theme.</summary>
		internal void WriteBaseTheme()
		{
			ThemeRecord record = host.GetWorkbookModel().ThemeRecord;
			TThemeElements elements = record.Theme.Elements;
			writer.WriteStartElement("themeElements", "a", false, DrawingNamespace);

			writer.WriteStartElement("fontScheme", "a", false, DrawingNamespace);
			writer.WriteAttribute("name", elements.FontScheme.Name);
			// Each font element gets the latin, ea and cs fonts, then one font element per script
			// the theme font lists, and then the extra records of the ThemeRecord written as they
			// are.
			WriteFont("majorFont", elements.FontScheme.MajorFont, record.MajorFonts);
			WriteFont("minorFont", elements.FontScheme.MinorFont, record.MinorFonts);
			writer.WriteEndElement();

			writer.WriteStartElement("fmtScheme", "a", false, DrawingNamespace);
			writer.WriteAttribute("name", elements.FormatScheme.Name);
			WriteStyles("fillStyleLst", record.FillStyles);
			WriteStyles("lnStyleLst", record.LineStyles);
			WriteStyles("effectStyleLst", record.EffectStyles);
			WriteStyles("bgFillStyleLst", record.BackgroundFillStyles);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		private void WriteFont(string name, TThemeFont font, ObjectList extra)
		{
			writer.WriteStartElement(name, "a", false, DrawingNamespace);
			WriteTextFont("latin", font.Latin);
			WriteTextFont("ea", font.EastAsian);
			WriteTextFont("cs", font.ComplexScript);
			foreach (string script in font.GetFontScripts())
			{
				writer.WriteStartElement("font", "a", false, DrawingNamespace);
				writer.WriteAttribute("script", script);
				writer.WriteAttribute("typeface", font.GetFont(script));
				writer.WriteEndElement();
			}
			writer.WriteObjectList(extra);
			writer.WriteEndElement();
		}

		private void WriteTextFont(string name, TThemeTextFont font)
		{
			writer.WriteStartElement(name, "a", false, DrawingNamespace);
			// A null Typeface is written as an empty string, so the typeface attribute is always
			// present.
			writer.WriteAttribute("typeface", font.Typeface == null ? string.Empty : font.Typeface);
			writer.WriteAttribute("panose", font.Panose);
			// A pitch of 0 and a charset of 1 are left out and only other values are written.
			if (font.Pitch != 0) writer.WriteAttribute("pitchFamily", (long)font.Pitch);
			if (font.CharSet != (TFontCharSet)1) writer.WriteAttribute("charset", (long)font.CharSet);
			writer.WriteEndElement();
		}

		private void WriteStyles(string name, ObjectList styles)
		{
			writer.WriteStartElement(name, "a", false, DrawingNamespace);
			writer.WriteObjectList(styles);
			writer.WriteEndElement();
		}

		/// <summary>The elements after the theme elements; closeTheme ends the theme.</summary>
		internal void WriteExtraInfo(bool closeTheme)
		{
			writer.WriteStartElement("objectDefaults", "a", false, DrawingNamespace);
			writer.WriteEndElement();
			writer.WriteStartElement("extraClrSchemeLst", "a", false, DrawingNamespace);
			writer.WriteEndElement();
			if (closeTheme) writer.WriteEndRoot();
		}

		/// <summary>
		/// Out-of-range values return null instead of throwing. A negative color, or one equal to
		/// or greater than SchemeColorMap.Names.Length, gives null.
		/// </summary>
		internal static string GetSchemeName(TThemeColor color)
		{
			if (color < 0 || (int)color >= SchemeColorMap.Names.Length) return null;
			return SchemeColorMap.Names[(int)color];
		}
	}
}
