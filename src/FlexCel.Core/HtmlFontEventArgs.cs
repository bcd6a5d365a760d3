using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Arguments of the event that lets the caller change the font family written to html.
	/// </summary>
	public class HtmlFontEventArgs : EventArgs
	{
		private readonly ExcelFile FWorkbook;
		private readonly TFlxFont FCellFont;

		public HtmlFontEventArgs(ExcelFile aWorkbook, TFlxFont aCellFont, string aFontFamily)
		{
			FWorkbook = aWorkbook;
			FCellFont = aCellFont;
			FontFamily = aFontFamily;
		}

		public ExcelFile Workbook { get { return FWorkbook; } }
		public TFlxFont CellFont { get { return FCellFont; } }
		/// <summary>The font family that will be written; change it to write another.</summary>
		public string FontFamily { get; set; }
	}

	/// <summary>
	/// Called for each font written to html.
	/// </summary>
	public interface IHtmlFontEvent
	{
		void DoHtmlFont(HtmlFontEventArgs e);
	}
}
