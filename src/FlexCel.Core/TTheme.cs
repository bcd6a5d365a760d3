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

		/// <summary>Version of the theme as an xls file keeps it (THEME record).</summary>
		internal int ThemeVersion;

		/// <summary>True when the fonts and styles are Office's defaults: such a theme is not written.</summary>
		internal bool IsStandard
		{
			// Both schemes must match the defaults. If either has been changed, the theme counts
			// as non-standard.
			get { return fElements.FontScheme.IsStandard && fElements.FormatScheme.IsStandard; }
		}

		/// <summary>
		/// The copy gets its own schemes, so editing the clone's fonts or styles leaves this theme
		/// unchanged.
		/// </summary>
		internal TTheme Clone()
		{
			TTheme result = new TTheme();
			result.fElements = fElements.Clone();
			result.ThemeVersion = ThemeVersion;
			return result;
		}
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

		/// <summary>
		/// Each scheme is cloned, so the new elements share no scheme object with this one.
		/// </summary>
		internal TThemeElements Clone()
		{
			TThemeElements result = new TThemeElements();
			result.fFontScheme = fFontScheme.Clone();
			result.fFormatScheme = fFormatScheme.Clone();
			return result;
		}
	}
}
