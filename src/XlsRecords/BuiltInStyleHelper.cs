/*
 * Maps a style name to Excel's built-in style id and builds the default format of each built-in
 * style. GetBuiltInId walks the name table of BuiltInStyleNames and tries the seven levels of the
 * two outline styles. GetBuiltInFormat starts from the standard 2007 format and overrides its
 * font, fill and borders per id through the small setters at the end.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The styles Excel has built in: their id by name, and the format Excel 2007 gives them.
	/// </summary>
	internal static class BuiltInStyleHelper
	{
		/// <summary>The id of the built-in style with this name, or -1. The outline styles give their level, from 0.</summary>
		internal static int GetBuiltInId(string name, out int level)
		{
			level = 0;
			if (name == null) return -1;
			// The loop stops at the first id GetName rejects, so it covers the whole name table
			// (ids 0 to 53). The comparison ignores case and the first match wins, so "colLevel_3"
			// gives id 2 with level 2.
			for (int id = 0; BuiltInStyleNames.GetName((byte)id, 0) != null; id++)
			{
				int levels = id == 1 || id == 2 ? 7 : 1;
				for (int i = 0; i < levels; i++)
				{
					if (string.Equals(BuiltInStyleNames.GetName((byte)id, i), name, StringComparison.OrdinalIgnoreCase))
					{
						level = i;
						return id;
					}
				}
			}
			return -1;
		}

		internal static TFlxFormat GetBuiltInFormat(int id, int level)
		{
			// Ids with no case below, such as 0, 1, 2, 12 to 14 or any id above 53, keep this
			// standard format and are only marked as a style.
			TFlxFormat Result = TFlxFormat.CreateStandard2007();
			Result.IsStyle = true;
			switch (id)
			{
				case 3: Result.Format = "_(* #,##0.00_);_(* \\(#,##0.00\\);_(* \"-\"??_);_(@_)"; break;
				case 4: Result.Format = "_(\"$\"* #,##0.00_);_(\"$\"* \\(#,##0.00\\);_(\"$\"* \"-\"??_);_(@_)"; break;
				case 5: Result.Format = "0%"; break;
				case 6: Result.Format = "_(* #,##0_);_(* \\(#,##0\\);_(* \"-\"_);_(@_)"; break;
				case 7: Result.Format = "_(\"$\"* #,##0_);_(\"$\"* \\(#,##0\\);_(\"$\"* \"-\"_);_(@_)"; break;
				case 8:
				case 9:
					SetFont(Result, TExcelColor.FromTheme(id == 8 ? TThemeColor.HyperLink : TThemeColor.FollowedHyperLink), TFlxFontStyles.None);
					Result.Font.Underline = TFlxUnderline.Single;
					break;
				case 10: SetFill(Result, 0xFFFFCC); SetBorders(Result, TFlxBorderStyle.Thin, Rgb(0xB2B2B2)); break;
				case 11: SetFont(Result, Rgb(0xFF0000), TFlxFontStyles.None); break;
				case 15:
					SetFont(Result, TExcelColor.FromTheme(TThemeColor.Foreground2), TFlxFontStyles.Bold);
					// Name, size and scheme are set after SetFont, which changes only colour and
					// style. Size20 counts twentieths of a point, so 360 is 18 pt.
					Result.Font.Name = "Cambria";
					Result.Font.Size20 = 360;
					Result.Font.Scheme = TFontScheme.Major;
					break;
				case 16:
				case 17:
				case 18:
				case 19:
					// The four headings share the bold Foreground2 font. Only 16 and 17 change the
					// size (300 is 15 pt, 260 is 13 pt), only 16 to 18 add a bottom border, and 19
					// keeps the standard size with no border.
					SetFont(Result, TExcelColor.FromTheme(TThemeColor.Foreground2), TFlxFontStyles.Bold);
					if (id == 16) Result.Font.Size20 = 300;
					if (id == 17) Result.Font.Size20 = 260;
					if (id == 16) Result.Borders.Bottom = new TFlxOneBorder(TFlxBorderStyle.Thick, TExcelColor.FromTheme(TThemeColor.Accent1));
					if (id == 17) Result.Borders.Bottom = new TFlxOneBorder(TFlxBorderStyle.Thick, TExcelColor.FromTheme(TThemeColor.Accent1, 0.4999));
					if (id == 18) Result.Borders.Bottom = new TFlxOneBorder(TFlxBorderStyle.Medium, TExcelColor.FromTheme(TThemeColor.Accent1, 0.3999));
					break;
				case 20: SetFill(Result, 0xFFCC99); SetFont(Result, Rgb(0x3F3F76), TFlxFontStyles.None); SetBorders(Result, TFlxBorderStyle.Thin, Rgb(0x7F7F7F)); break;
				case 21: SetFill(Result, 0xF2F2F2); SetFont(Result, Rgb(0x3F3F3F), TFlxFontStyles.Bold); SetBorders(Result, TFlxBorderStyle.Thin, Rgb(0x3F3F3F)); break;
				case 22: SetFill(Result, 0xF2F2F2); SetFont(Result, Rgb(0xFA7D00), TFlxFontStyles.Bold); SetBorders(Result, TFlxBorderStyle.Thin, Rgb(0x7F7F7F)); break;
				case 23: SetFill(Result, 0xA5A5A5); SetFont(Result, TExcelColor.FromTheme(TThemeColor.Background1), TFlxFontStyles.Bold); SetBorders(Result, TFlxBorderStyle.Double, Rgb(0x3F3F3F)); break;
				case 24:
					SetFont(Result, Rgb(0xFA7D00), TFlxFontStyles.None);
					Result.Borders.Bottom = new TFlxOneBorder(TFlxBorderStyle.Double, Rgb(0xFF8001));
					break;
				case 25:
					Result.Font.Style = TFlxFontStyles.Bold;
					Result.Borders.Top = new TFlxOneBorder(TFlxBorderStyle.Thin, TExcelColor.FromTheme(TThemeColor.Accent1));
					Result.Borders.Bottom = new TFlxOneBorder(TFlxBorderStyle.Double, TExcelColor.FromTheme(TThemeColor.Accent1));
					break;
				case 26: SetFill(Result, 0xC6EFCE); SetFont(Result, Rgb(0x006100), TFlxFontStyles.None); break;
				case 27: SetFill(Result, 0xFFC7CE); SetFont(Result, Rgb(0x9C0006), TFlxFontStyles.None); break;
				case 28: SetFill(Result, 0xFFEB9C); SetFont(Result, Rgb(0x9C6500), TFlxFontStyles.None); break;
				case 53: SetFont(Result, Rgb(0x7F7F7F), TFlxFontStyles.Italic); break;
				default:
					if (id >= 29 && id <= 52)
					{
						//Accent1, 20% - Accent1, 40% - Accent1, 60% - Accent1, Accent2...
						int shade = (id - 29) % 4;
						// The 24 accent ids form six groups of four. (id - 29) / 4 is added to
						// Accent1, and (id - 29) % 4 picks the tint. For id 34, 5 / 4 = 1 and 5 %
						// 4 = 1, which gives Accent1 + 1 at tint 0.7999; this matches the name
						// "20% - Accent2".
						double[] tints = { 0, 0.7999, 0.5999, 0.3999 };
						Result.FillPattern.Pattern = TFlxPatternStyle.Solid;
						Result.FillPattern.FgColor = TExcelColor.FromTheme(TThemeColor.Accent1 + (id - 29) / 4, tints[shade]);
						// Shades 1 and 2 (tints 0.7999 and 0.5999) get Foreground1 text, and
						// shades 0 and 3 get Background1.
						Result.Font.Color = TExcelColor.FromTheme(shade == 1 || shade == 2 ? TThemeColor.Foreground1 : TThemeColor.Background1);
					}
					break;
			}
			return Result;
		}

		private static TExcelColor Rgb(int rgb)
		{
			// Splits a 0xRRGGBB value into its bytes: 0x123456 gives red 0x12, green 0x34 and blue
			// 0x56.
			return TExcelColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
		}

		private static void SetFont(TFlxFormat format, TExcelColor color, TFlxFontStyles style)
		{
			// Both colour and style are replaced, so a call with TFlxFontStyles.None clears any
			// style set before it.
			format.Font.Color = color;
			format.Font.Style = style;
		}

		private static void SetFill(TFlxFormat format, int rgb)
		{
			format.FillPattern.Pattern = TFlxPatternStyle.Solid;
			format.FillPattern.FgColor = Rgb(rgb);
		}

		private static void SetBorders(TFlxFormat format, TFlxBorderStyle style, TExcelColor color)
		{
			// All four sides get the same style and colour. Ids that need only one side set
			// Borders.Top or Borders.Bottom directly instead.
			format.Borders.Left = new TFlxOneBorder(style, color);
			format.Borders.Right = new TFlxOneBorder(style, color);
			format.Borders.Top = new TFlxOneBorder(style, color);
			format.Borders.Bottom = new TFlxOneBorder(style, color);
		}
	}
}
