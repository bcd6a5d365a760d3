/*
 * Writes a sheet's or chart's print settings as OpenXml: headerFooter, then pageMargins, then
 * pageSetup when there is anything to write. Most values are read from the old SETUP record bytes
 * in the HeaderFooterBlock: scale at offset 2, first page at 4, fit width and height at 6 and 8,
 * flags at 10, DPIs at 12 and 14, header and footer margins as doubles at 16 and 24, and copies at
 * 32.
 */
using System;

namespace XlsRecords
{
	/// <summary>
	/// Writes the print settings of a sheet or chart (headerFooter, pageMargins, pageSetup) as OpenXml.
	/// </summary>
	internal class PrintSettingsWriter
	{
		#region Flags of the SETUP record
		internal const int OverThenDown = 0x01;
		internal const int Portrait = 0x02;
		internal const int NoPrinterSettings = 0x04;
		internal const int NoColor = 0x08;
		internal const int Draft = 0x10;
		internal const int NoOrientation = 0x40;
		internal const int UseFirstPageNumber = 0x80;
		#endregion

		private ZipPackageWriter writer;

		internal PrintSettingsWriter(ZipPackageWriter aWriter)
		{
			writer = aWriter;
		}

		/// <summary>Writes the children of a printSettings element. A chart's pageSetup has no scale, fit or page order.</summary>
		internal void WritePrintSettings(bool isChart, HeaderFooterBlock settings)
		{
			// Null settings write no element at all.
			if (settings == null) return;
			WriteHeaderFooter(settings);
			WritePageMargins(settings);
			WritePageSetup(isChart, settings);
		}

		private void WriteHeaderFooter(HeaderFooterBlock settings)
		{
			FlexCel.Core.THeaderAndFooter hf = settings.HeaderFooter;
			writer.WriteStartElement("headerFooter");
			writer.WriteAttribute("alignWithMargins", hf.AlignMargins, true);
			writer.WriteAttribute("differentOddEven", hf.DiffEvenPages, false);
			writer.WriteAttribute("differentFirst", hf.DiffFirstPage, false);
			writer.WriteAttribute("scaleWithDoc", hf.ScaleWithDoc, true);
			// The odd header and footer come from DefaultHeader and DefaultFooter.
			WriteText("oddHeader", hf.DefaultHeader);
			WriteText("oddFooter", hf.DefaultFooter);
			WriteText("evenHeader", hf.EvenHeader);
			WriteText("evenFooter", hf.EvenFooter);
			WriteText("firstHeader", hf.FirstHeader);
			WriteText("firstFooter", hf.FirstFooter);
			writer.WriteEndElement();
		}

		private void WriteText(string localName, string text)
		{
			// A null or empty text writes no element.
			if (!string.IsNullOrEmpty(text)) writer.WriteTextElement(localName, text, true);
		}

		private void WritePageMargins(HeaderFooterBlock settings)
		{
			// Without a SETUP record, the header and footer margins come from a new
			// PageSetupRecord, which stores 0.5 at offsets 16 and 24.
			byte[] setup = settings.PageSetup == null ? new PageSetupRecord().Data : settings.PageSetup.Data;
			writer.WriteStartElement("pageMargins");
			// A negative margin means not set and is replaced by the default. For example,
			// MarginLeft -1 writes 0.7.
			writer.WriteAttribute("b", Margin(settings.MarginBottom, 0.75));
			writer.WriteAttribute("l", Margin(settings.MarginLeft, 0.7));
			writer.WriteAttribute("r", Margin(settings.MarginRight, 0.7));
			writer.WriteAttribute("t", Margin(settings.MarginTop, 0.75));
			writer.WriteAttribute("header", BitConverter.ToDouble(setup, 16));
			writer.WriteAttribute("footer", BitConverter.ToDouble(setup, 24));
			writer.WriteEndElement();
		}

		private static double Margin(double value, double defaultValue)
		{
			return value < 0 ? defaultValue : value;
		}

		private void WritePageSetup(bool isChart, HeaderFooterBlock settings)
		{
			PageSetupRecord setup = settings.PageSetup;
			// No pageSetup element is written when there is neither a SETUP record nor a paper
			// size.
			if (setup == null && settings.PaperSize == ShapeType.NotSet) return;
			writer.WriteStartElement("pageSetup");
			if (settings.PaperSize != ShapeType.NotSet) writer.WriteAttribute("paperSize", (int)settings.PaperSize, 1);
			if (setup != null)
			{
				int flags = setup.GetWord(10);
				// When the NoPrinterSettings bit is set, no scale, orientation, DPI or copies are
				// written. The new-sheet flags 0x44 have both NoPrinterSettings and NoOrientation
				// set, so none of these four are written for them.
				bool printerSettings = (flags & NoPrinterSettings) == 0;
				if (!isChart && printerSettings) writer.WriteAttribute("scale", setup.GetWord(2), 100);
				writer.WriteAttribute("firstPageNumber", setup.GetWord(4), 1);
				if (!isChart)
				{
					writer.WriteAttribute("fitToWidth", setup.GetWord(6), 1);
					writer.WriteAttribute("fitToHeight", setup.GetWord(8), 1);
					writer.WriteAttribute("pageOrder", (flags & OverThenDown) != 0 ? "overThenDown" : null);
				}
				// Orientation also needs NoOrientation clear. The Portrait bit then decides
				// between portrait and landscape.
				if (printerSettings && (flags & NoOrientation) == 0)
					writer.WriteAttribute("orientation", (flags & Portrait) != 0 ? "portrait" : "landscape");
				writer.WriteAttribute("blackAndWhite", (flags & NoColor) != 0, false);
				writer.WriteAttribute("draft", (flags & Draft) != 0, false);
				writer.WriteAttribute("useFirstPageNumber", (flags & UseFirstPageNumber) != 0, false);
				if (printerSettings)
				{
					writer.WriteAttribute("horizontalDpi", setup.GetWord(12), 600);
					writer.WriteAttribute("verticalDpi", setup.GetWord(14), 600);
					writer.WriteAttribute("copies", setup.GetWord(32), 1);
				}
			}
			writer.WriteEndElement();
		}
	}
}
