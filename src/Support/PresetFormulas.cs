/*
 * Resolves preset guide names for shape geometry, and in a second namespace creates drawing fonts.
 * At type initialization, PresetFormulas builds one guide per TShapePresetGuideType value.
 * TryGetPreset splits a requested name into an optional leading multiplier, a base name and an
 * optional trailing divisor, then looks up the base name. ExcelFont creates a System.Drawing.Font
 * and traces any family substitution. On an ArgumentException it searches the installed families
 * for the name and adjusts the style, falling back to Arial if nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using FlexCel.Core;

namespace Support
{
	internal static class PresetFormulas
	{
		static Dictionary<string, Guide> presetGuides = CreateClassDictionary();
		private static Dictionary<string, Guide> CreateClassDictionary()
		{
			Dictionary<string, Guide> res = new Dictionary<string, Guide>();

			foreach (TShapePresetGuideType domainType in RuntimeCompat.GetEnumValues(typeof(TShapePresetGuideType)))
			{
				string name = GetName(domainType);
				// Adding a duplicate name would throw, so every enum value must give a distinct
				// name once its prefix is removed.
				res.Add(name, new Guide(name, new PresetGuideFormula(domainType, 1, 1)));
			}
			return res;
		}

		private static string GetName(TShapePresetGuideType shapePresetGuide)
		{
			string res = RuntimeCompat.GetEnumName(typeof(TShapePresetGuideType), shapePresetGuide);
			// The first three characters of the enum name are dropped, so a value named Pr_ls is
			// stored under "ls".
			return res.Substring(3);
		}

		//This func returns formulas like ls2, 3cd4, and other stuff like it.
		internal static bool TryGetPreset(string name, out Guide formula)
		{
			string tName;
			double magnX, magnY;
			// For example, "3cd4" splits into magnX 3, base name "cd" and magnY 4, while "ls"
			// keeps both magnitudes at 1.
			GetNameAndVars(name, out tName, out magnX, out magnY);
			if (!presetGuides.TryGetValue(tName, out formula)) return false;
			// With magnitudes other than 1, a new Guide is returned under the full requested name,
			// so the shared cached guide is never changed. With both magnitudes at 1, the cached
			// instance itself is returned.
			if (magnY != 1 || magnX != 1) formula = new Guide(name, new PresetGuideFormula((formula.Formula as PresetGuideFormula).Guide, magnX, magnY));
			return true;
		}
		private static void GetNameAndVars(string name, out string newName, out double magnX, out double magnY)
		{
			magnX = 1;
			magnY = 1;
			newName = String.Empty;
			int index = 0;
			// Counts the leading digits. For "3cd4" the loop stops at index 1, the 'c'.
			for (; index >= 0 && index < name.Length; index++)
			{
				if (!Char.IsDigit(name, index)) break;
			}

			// An empty name or one made only of digits returns here with an empty base name, so
			// the dictionary lookup fails.
			if (index >= name.Length) return;
			int f2idx = name.Length - 1;
			// Scans back from the end over trailing digits. For "3cd4" it stops at index 2, the
			// 'd'.
			for (; f2idx >= 0; f2idx--)
			{
				if (!Char.IsDigit(name, f2idx)) break;
			}

			if (f2idx < index) return;
			if (index > 0)
			{
				// A digit run too long for an int makes Convert.ToInt32 throw an
				// OverflowException.
				magnX = Convert.ToInt32(name.Substring(0, index), CultureInfo.InvariantCulture);
			}
			if (f2idx < name.Length - 1)
			{
				magnY = Convert.ToInt32(name.Substring(f2idx + 1), CultureInfo.InvariantCulture);
			}

			// Takes the characters between the two digit runs. For "3cd4" that is Substring(1, 2 -
			// 1 + 1), which is "cd".
			newName = name.Substring(index, f2idx - index + 1);
		}
	}
}

namespace FlexCel.Core
{
	public static class ExcelFont
	{
		/// <summary>
		/// Creates the font directly. When tracing is enabled, a returned family name that differs
		/// from the request (ignoring case and surrounding spaces) is reported as a fallback.
		/// </summary>
		private static System.Drawing.Font CreateFontInt(string FontName, float FontSize, System.Drawing.FontStyle Style)
		{
			System.Drawing.Font f = new System.Drawing.Font(FontName, FontSize, Style);

			if (FlexCelTrace.Enabled)
			{
				if (!String.Equals(f.Name.Trim(), FontName.Trim(), StringComparison.InvariantCultureIgnoreCase)) FlexCelTrace.Write(new TPdfFontNotFoundError(FlxMessages.GetString(FlxErr.ErrFontNameFallback, FontName, f.Name), FontName, f.Name));
			} 

			return f;
		}


		/// <summary>
		/// Creates a font object, trying to find one with Name and Style. if not found, a font with different properties could be created.
		/// </summary>
		public static System.Drawing.Font CreateFont(string FontName, float FontSize, System.Drawing.FontStyle Style)
		{
			System.Drawing.Font f;
			try
			{
				// Only an ArgumentException enters the recovery path below; any other exception
				// propagates to the caller.
				f = CreateFontInt(FontName, FontSize, Style);
			}
			catch (System.ArgumentException)
			{
				//It happens with some printer drivers, so make sure we have a default font in place.
				System.Drawing.FontFamily[] families = System.Drawing.FontFamily.Families;

				try
				{
					// The families are scanned from last to first, and the first case-insensitive
					// name match is used.
					for (int i = families.Length - 1; i >= 0; i--)
					{
						System.Drawing.FontFamily ff = families[i];
						if (String.Equals(ff.Name, FontName, System.StringComparison.InvariantCultureIgnoreCase))
						{
							// Each step keeps the style change only while the style is still
							// unavailable. For example, Bold alone unavailable but Bold|Italic
							// available adds Italic and then stops. If nothing fits, the style
							// ends up Regular.
							if (!ff.IsStyleAvailable(Style)) Style |= System.Drawing.FontStyle.Italic;
							if (!ff.IsStyleAvailable(Style)) Style &= ~System.Drawing.FontStyle.Italic;
							if (!ff.IsStyleAvailable(Style)) Style |= System.Drawing.FontStyle.Bold;
							if (!ff.IsStyleAvailable(Style)) Style &= ~System.Drawing.FontStyle.Bold;
							if (!ff.IsStyleAvailable(Style)) Style = System.Drawing.FontStyle.Regular;

							try
							{
								return CreateFontInt(FontName, FontSize, Style);
							}
							catch (Exception ex)
							{
								FlxMessages.ThrowException(ex, FlxErr.ErrErrorCreatingFont, FontName, FontSize, Style, ex.Message);
							}
						}
					}
				}
				finally
				{
					// Every FontFamily returned by Families is disposed, whether a font was
					// returned or an exception escaped.
					foreach (System.Drawing.FontFamily ff in families) ff.Dispose();
				}
				// When no installed family matches the name, Arial Regular at the requested size
				// is used.
				return CreateFontInt("Arial", FontSize, System.Drawing.FontStyle.Regular);
			}
			return f;
		}


		/// <summary>
		/// Converts TFlxFont to a System.Drawing.FontStyle.
		/// </summary>
		/// <param name="Fx">TFlxFont to convert.</param>
		/// <returns>The equivalent System.Drawing.FontStyle.</returns>
		public static System.Drawing.FontStyle ConvertFontStyle(TFlxFont Fx)
		{
			// Any underline kind other than None maps to Underline. The bold, italic and strikeout
			// bits map one to one.
			System.Drawing.FontStyle FStyle = System.Drawing.FontStyle.Regular;
			if (Fx.Underline != TFlxUnderline.None ) FStyle |= System.Drawing.FontStyle.Underline;
			if ((Fx.Style & TFlxFontStyles.Bold) != 0) FStyle |= System.Drawing.FontStyle.Bold;
			if ((Fx.Style & TFlxFontStyles.Italic) != 0) FStyle |= System.Drawing.FontStyle.Italic;
			if ((Fx.Style & TFlxFontStyles.StrikeOut) != 0) FStyle |= System.Drawing.FontStyle.Strikeout;
			return FStyle;
		}
	}

}
