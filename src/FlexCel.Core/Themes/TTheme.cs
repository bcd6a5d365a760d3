namespace FlexCel.Core
{
	/// <summary>
	/// The theme of a workbook: the fonts and the fill, line and effect styles its drawings refer to.
	/// </summary>
	public class TTheme
	{
		private TThemeElements fElements;

		public TTheme()
		{
			fElements = new TThemeElements();
		}

		public TThemeElements Elements { get { return fElements; } }
	}

	/// <summary>
	/// The schemes of a theme.
	/// </summary>
	public class TThemeElements
	{
		private TThemeFontScheme fFontScheme;
		private TThemeFormatScheme fFormatScheme;

		public TThemeElements()
		{
			fFontScheme = new TThemeFontScheme();
			fFormatScheme = new TThemeFormatScheme();
		}

		public TThemeFontScheme FontScheme { get { return fFontScheme; } }
		public TThemeFormatScheme FormatScheme { get { return fFormatScheme; } }
	}
}
