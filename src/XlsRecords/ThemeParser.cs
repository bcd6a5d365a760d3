/*
 * Reads a theme part through the shared WorkbookReader, going from theme to themeElements to
 * fontScheme and fmtScheme, and fills the font scheme and style lists of a ThemeRecord. Any
 * element it does not know is consumed whole with GetXml, so the walk stays in step with the
 * document. ReadChildren is the common loop, and each child handler must leave the reader past the
 * element it was called on, or that loop cannot move on. Parse opens and closes the part itself,
 * while ReadPrintSettings reads from a part the caller already has open, starting at its
 * printSettings element.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Reads the theme part of a package into a ThemeRecord, and the print settings of a chart part.
	/// </summary>
	internal class ThemeParser
	{
		private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
		private const string OfficeDocumentRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
		private const string ThemeRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme";

		/// <summary>
		/// Shared by every method here: the handlers hold no position of their own and rely on
		/// where the previous call left this reader.
		/// </summary>
		private WorkbookReader reader;
		internal readonly ExcelFile Workbook;
		private string themePart;
		private string sourcePart;

		/// <summary>
		/// themePart null: the theme is the one the theme relationship of sourcePart points to;
		/// sourcePart null: the main part of the package (the theme manager of a theme package).
		/// </summary>
		internal ThemeParser(WorkbookReader aReader, ExcelFile aWorkbook, string aThemePart, string aSourcePart)
		{
			reader = aReader;
			Workbook = aWorkbook;
			themePart = aThemePart;
			sourcePart = aSourcePart;
		}

		#region Theme
		/// <summary>
		/// Finds the part in two steps when no theme part was given: the source part (the target of
		/// the package's officeDocument relationship when sourcePart is null), then the target of
		/// that part's theme relationship.
		/// </summary>
		internal void Parse(ThemeRecord theme)
		{
			string part = themePart;
			if (part == null)
			{
				string source = sourcePart == null ? reader.GetRelationshipTarget(string.Empty, null, OfficeDocumentRelationship) : sourcePart;
				part = reader.GetRelationshipTarget(source, null, ThemeRelationship);
			}

			reader.Open(part, DrawingNamespace, false);
			while (reader.NextTag())
			{
				if (reader.GetLocalName() == "theme") ReadChildren(theme, ReadThemeChild);
				else reader.GetXml();
			}
			reader.Close();
		}

		/// <summary>Calls readChild for every child of the current element, and moves past the element.</summary>
		private void ReadChildren(ThemeRecord theme, Action<ThemeRecord> readChild)
		{
			// An empty element has no children and no end tag, so one NextTag steps past it.
			if (reader.IsEmptyElement())
			{
				reader.NextTag();
				return;
			}
			string startTag = reader.GetStartTag();
			// NextTag returning false means the document ended right after the start tag, so there
			// is nothing to loop over.
			if (!reader.NextTag()) return;
			while (!reader.IsEndTag(startTag)) readChild(theme);
		}

		private void ReadThemeChild(ThemeRecord theme)
		{
			if (reader.GetLocalName() == "themeElements") ReadChildren(theme, ReadThemeElement);
			else reader.GetXml();
		}

		private void ReadThemeElement(ThemeRecord theme)
		{
			switch (reader.GetLocalName())
			{
				case "fontScheme":
					theme.Theme.Elements.FontScheme.Name = reader.GetAttribute("name");
					ReadChildren(theme, ReadFontScheme);
					break;
				case "fmtScheme":
					theme.Theme.Elements.FormatScheme.Name = reader.GetAttribute("name");
					ReadChildren(theme, ReadFormatScheme);
					break;
				default:
					reader.GetXml();
					break;
			}
		}

		private void ReadFontScheme(ThemeRecord theme)
		{
			TThemeFontScheme scheme = theme.Theme.Elements.FontScheme;
			switch (reader.GetLocalName())
			{
				case "majorFont":
					ReadFont(theme, scheme.MajorFont);
					break;
				case "minorFont":
					ReadFont(theme, scheme.MinorFont);
					break;
				default:
					reader.GetXml();
					break;
			}
		}

		private void ReadFont(ThemeRecord theme, TThemeFont font)
		{
			// Cleared first, so the script fonts come only from this element.
			font.ClearFonts();
			ReadChildren(theme, t =>
			{
				switch (reader.GetLocalName())
				{
					case "latin":
						font.Latin = ReadTextFont();
						break;
					case "ea":
						font.EastAsian = ReadTextFont();
						break;
					case "cs":
						font.ComplexScript = ReadTextFont();
						break;
					case "font":
						font.AddFont(reader.GetAttribute("script"), reader.GetAttribute("typeface"));
						reader.FinishTag();
						break;
					default:
						// Any other child (such as an extension list) is kept as raw xml on the
						// ThemeRecord. This uses t, which is the theme passed down by
						// ReadChildren.
						t.AddFontItem(font, new FormatItem(reader.GetXml()));
						break;
				}
			});
		}

		private TThemeTextFont ReadTextFont()
		{
			// A missing pitchFamily gives 0 and a missing charset gives 1.
			TThemeTextFont result = new TThemeTextFont(reader.GetAttribute("typeface"), reader.GetAttribute("panose"),
				(TPitchFamily)reader.GetAttributeInt("pitchFamily", 0), (TFontCharSet)reader.GetAttributeInt("charset", 1));
			reader.FinishTag();
			return result;
		}

		private void ReadFormatScheme(ThemeRecord theme)
		{
			switch (reader.GetLocalName())
			{
				case "fillStyleLst":
					// Each child of a style list is kept whole as raw xml, in document order, one
					// FormatItem per child.
					ReadChildren(theme, t => t.AddFillStyle(new FormatItem(reader.GetXml())));
					break;
				case "lnStyleLst":
					ReadChildren(theme, t => t.AddLineStyle(new FormatItem(reader.GetXml())));
					break;
				case "effectStyleLst":
					ReadChildren(theme, t => t.AddEffectStyle(new FormatItem(reader.GetXml())));
					break;
				case "bgFillStyleLst":
					ReadChildren(theme, t => t.AddBackgroundFillStyle(new FormatItem(reader.GetXml())));
					break;
				default:
					reader.GetXml();
					break;
			}
		}
		#endregion

		#region Print settings
		/// <summary>Reads the printSettings element the reader is at, and moves past it.</summary>
		internal HeaderFooterBlock ReadPrintSettings()
		{
			HeaderFooterBlock result = new HeaderFooterBlock();
			result.HeaderFooter.AlignMargins = true; // as a missing headerFooter has it
			// The theme argument is null here, so none of the handlers below may use t.
			ReadChildren(null, t =>
			{
				switch (reader.GetLocalName())
				{
					case "headerFooter":
						ReadHeaderFooter(result);
						break;
					case "pageMargins":
						ReadPageMargins(result);
						break;
					case "pageSetup":
						ReadPageSetup(result);
						break;
					default:
						reader.GetXml();
						break;
				}
			});
			return result;
		}

		private void ReadHeaderFooter(HeaderFooterBlock settings)
		{
			// Missing attributes give true for alignWithMargins and scaleWithDoc and false for the
			// two "different" flags. The next lines copy two of these onto the block's own fields.
			settings.HeaderFooter.AlignMargins = reader.GetAttributeBool("alignWithMargins", true);
			settings.HeaderFooter.DiffEvenPages = reader.GetAttributeBool("differentOddEven", false);
			settings.HeaderFooter.DiffFirstPage = reader.GetAttributeBool("differentFirst", false);
			settings.HeaderFooter.ScaleWithDoc = reader.GetAttributeBool("scaleWithDoc", true);
			settings.DifferentFirstPage = settings.HeaderFooter.DiffFirstPage;
			settings.ScaleWithDoc = settings.HeaderFooter.ScaleWithDoc;
			ReadChildren(null, t =>
			{
				switch (reader.GetLocalName())
				{
					case "oddHeader": settings.HeaderFooter.DefaultHeader = reader.ReadText(); break;
					case "oddFooter": settings.HeaderFooter.DefaultFooter = reader.ReadText(); break;
					case "evenHeader": settings.HeaderFooter.EvenHeader = reader.ReadText(); break;
					case "evenFooter": settings.HeaderFooter.EvenFooter = reader.ReadText(); break;
					case "firstHeader": settings.HeaderFooter.FirstHeader = reader.ReadText(); break;
					case "firstFooter": settings.HeaderFooter.FirstFooter = reader.ReadText(); break;
					default: reader.GetXml(); break;
				}
			});
		}

		private void ReadPageMargins(HeaderFooterBlock settings)
		{
			// A margin that is not given is read as -1.
			settings.MarginLeft = reader.GetAttributeAsDouble("l", -1);
			settings.MarginRight = reader.GetAttributeAsDouble("r", -1);
			settings.MarginTop = reader.GetAttributeAsDouble("t", -1);
			settings.MarginBottom = reader.GetAttributeAsDouble("b", -1);
			PageSetupRecord setup = settings.PageSetup;
			// The header and footer margins live as doubles at bytes 16 and 24 of the SETUP data.
			// When the attribute is missing, the value already there is read back as the default
			// and written again unchanged.
			BitConverter.GetBytes(reader.GetAttributeAsDouble("header", BitConverter.ToDouble(setup.Data, 16))).CopyTo(setup.Data, 16);
			BitConverter.GetBytes(reader.GetAttributeAsDouble("footer", BitConverter.ToDouble(setup.Data, 24))).CopyTo(setup.Data, 24);
			reader.FinishTag();
		}

		/// <summary>The attributes of pageSetup go to the SETUP record (PrintSettingsWriter.SetupFlags), the paper size to PaperSize.</summary>
		private void ReadPageSetup(HeaderFooterBlock settings)
		{
			PageSetupRecord setup = settings.PageSetup;
			// Paper size is only set when the attribute is present; the -1 default leaves
			// PaperSize as it was.
			int paperSize = reader.GetAttributeInt("paperSize", -1);
			if (paperSize >= 0) settings.PaperSize = (ShapeType)paperSize;
			// Each attribute goes to a 16-bit word at a fixed byte offset of the SETUP data, and
			// its default is written when it is missing.
			setup.SetWord(2, reader.GetAttributeInt("scale", 100));
			setup.SetWord(4, reader.GetAttributeInt("firstPageNumber", 1));
			setup.SetWord(6, reader.GetAttributeInt("fitToWidth", 1));
			setup.SetWord(8, reader.GetAttributeInt("fitToHeight", 1));
			setup.SetWord(12, reader.GetAttributeInt("horizontalDpi", 600));
			setup.SetWord(14, reader.GetAttributeInt("verticalDpi", 600));
			setup.SetWord(32, reader.GetAttributeInt("copies", 1));

			string orientation = reader.GetAttribute("orientation");
			// Clears only the seven flag bits this element controls and keeps the other bits of
			// the word at offset 10. For example, orientation="landscape" leaves both Portrait and
			// NoOrientation clear, while a missing orientation sets NoOrientation.
			int flags = setup.GetWord(10) & ~(PrintSettingsWriter.OverThenDown | PrintSettingsWriter.Portrait | PrintSettingsWriter.NoColor | PrintSettingsWriter.Draft | PrintSettingsWriter.NoOrientation | PrintSettingsWriter.UseFirstPageNumber | PrintSettingsWriter.NoPrinterSettings);
			if (reader.GetAttribute("pageOrder") == "overThenDown") flags |= PrintSettingsWriter.OverThenDown;
			if (orientation == "portrait") flags |= PrintSettingsWriter.Portrait;
			if (orientation == null || orientation == "default") flags |= PrintSettingsWriter.NoOrientation;
			if (reader.GetAttributeBool("blackAndWhite", false)) flags |= PrintSettingsWriter.NoColor;
			if (reader.GetAttributeBool("draft", false)) flags |= PrintSettingsWriter.Draft;
			if (reader.GetAttributeBool("useFirstPageNumber", false)) flags |= PrintSettingsWriter.UseFirstPageNumber;
			setup.SetWord(10, flags);
			reader.FinishTag();
		}
		#endregion
	}
}
