using System;
using System.Drawing;

namespace FlexCel.Core
{
	/// <summary>
	/// Conversions between Excel units (column widths in 1/256 of the width of "0", row heights in 1/20 pt) and pixels at 96 dpi.
	/// </summary>
	public static class ExcelMetrics
	{
		/// <summary>Font of the Normal style of a new workbook.</summary>
		internal const string NormalFontName = "Calibri";
		internal const float NormalFontSize = 11f;

		/// <summary>Width in pixels of the digit "0" in the Normal font.</summary>
		internal static float DigitWidth()
		{
			using (Bitmap bmp = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bmp))
			using (Font font = new Font(NormalFontName, NormalFontSize))
			{
				return g.MeasureString("0", font, int.MaxValue, StringFormat.GenericTypographic).Width;
			}
		}

		/// <summary>Height in 1/20 pt of a row of text in the font: its ascent and descent rounded up to whole
		/// pixels at 96 dpi, and 2 pixels of padding.</summary>
		internal static int GetFontLineHeight(TFlxFont font)
		{
			FontFamily family;
			try
			{
				family = new FontFamily(font.Name);
			}
			catch (ArgumentException)
			{
				family = FontFamily.GenericSansSerif;
			}
			using (family)
			{
				float cell = family.GetCellAscent(FontStyle.Regular) + family.GetCellDescent(FontStyle.Regular);
				float pixels = font.Size20 / 20f * 96f / 72f * cell / family.GetEmHeight(FontStyle.Regular);
				return ((int)Math.Ceiling(pixels) + 2) * 15;
			}
		}

		/// <summary>Column width (1/256 of a "0") of a default width given in characters: the characters and 8 pixels of padding.</summary>
		internal static int DefColWidthAdapt(int chars)
		{
			float digit = DigitWidth();
			return (int)((chars * digit + 8) * 256 / digit);
		}

		/// <summary>The default width in characters of a column width, the other way round.</summary>
		internal static int StdWidthFromAdapted(int width)
		{
			float digit = DigitWidth();
			return (int)Math.Round((width * digit / 256 - 8) / digit);
		}

		/// <summary>Column width units for one pixel.</summary>
		public static float ColMult(IRowColSize Workbook)
		{
			return 256f / DigitWidth();
		}

		/// <summary>Row height units (1/20 pt) for one pixel at 100 dpi, the resolution FlexCel draws with.</summary>
		public static float RowMultDisplay(IRowColSize Workbook)
		{
			return FlxConsts.RowMult * 72f / 100f;
		}

		/// <summary>Column width units for one pixel at 100 dpi.</summary>
		public static float ColMultDisplay(IRowColSize Workbook)
		{
			return ColMult(Workbook) * 96f / 100f;
		}
	}
}
