/*
 * Formats a cell value with an Excel number format string. FormatValue converts the value, answers
 * null, booleans and errors at once, splits the format into ';' sections and picks one, by
 * bracketed conditions or by the sign of the number. FormatSection tokenizes that section, which
 * also applies any colour bracket to the caller's color, and then passes the tokens to the text,
 * General, date, fraction or number formatter depending on which token kinds appear. Group and
 * decimal separators and day and month names come from the current culture; digits are laid out
 * with the invariant culture so '.' can be found in them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace FlexCel.Core
{
	/// <summary>
	/// A cell value of a kind a workbook can't hold, kept as it came. Formulas see it as 0.
	/// </summary>
	public sealed class TAlienValue
	{
	}

	/// <summary>
	/// Formats cell values with Excel number formats ("#,##0.00", "0%", "d-mmm-yy", "[Red]0;(0)", "@"...), as Excel shows them.
	/// </summary>
	public static class TFlxNumberFormat
	{
		/// <summary>
		/// Colour names accepted in brackets, compared in lower case so [RED] matches too, and
		/// turned into a Color by name.
		/// </summary>
		private static readonly string[] ColorNames = { "black", "white", "red", "green", "blue", "yellow", "magenta", "cyan" };

		/// <summary>
		/// Returns value formatted with format. color gets the colour the format asks for ([Red], [Color10]...), and is left alone if it asks none.
		/// </summary>
		public static TRichString FormatValue(object value, string format, ref Color color, ExcelFile workbook)
		{
			// Without a workbook the 1900 date system is used.
			bool dates1904 = workbook != null && workbook.OptionsDates1904;
			// Kept from before the conversion so a rich string with no text section comes back
			// with its runs.
			TRichString rich = value as TRichString;
			value = TExcelTypes.ConvertToAllowedObject(value, dates1904);
			if (value == null) return new TRichString();
			if (value is bool) return new TRichString((bool)value ? "TRUE" : "FALSE");
			if (value is TFlxFormulaErrorValue) return new TRichString(TFormulaMessages.ErrString((TFlxFormulaErrorValue)value));

			// A null format acts as an empty one, which SplitSections turns into one empty
			// section.
			List<string> sections = SplitSections(format ?? string.Empty);
			if (!(value is double))
			{
				string text = Convert.ToString(value, CultureInfo.CurrentCulture);
				// The text section is the fourth section when there are four or more, else the
				// first one holding '@'; for "0;-0;0;[Blue]@" it is "[Blue]@".
				string textSection = sections.Count > 3 ? sections[3] : sections.Find(s => s.IndexOf('@') >= 0);
				// No text section: the text is shown as it is and color is left unchanged.
				if (textSection == null) return rich ?? new TRichString(text);
				return new TRichString(FormatSection(textSection, 0, text, workbook, dates1904, ref color));
			}

			double d = (double)value;
			string section;
			bool addMinus;
			ChooseSection(sections, d, out section, out addMinus);
			// An empty chosen section shows nothing when the format has more than one section, so
			// "0;;" hides negatives and zeros.
			if (section.Length == 0 && sections.Count > 1) return new TRichString();
			// The section gets the absolute value; a negative section like "(0)" shows -5 as "(5)"
			// because the sign only comes back through addMinus.
			string Result = FormatSection(section, Math.Abs(d), null, workbook, dates1904, ref color);
			// The minus is added only when the text holds a nonzero digit, so -0.001 with "0"
			// shows "0", not "-0".
			if (addMinus && (double)value < 0 && Result.IndexOfAny("123456789".ToCharArray()) >= 0) Result = "-" + Result;
			return new TRichString(Result);
		}

		/// <summary>
		/// Splits on ';' outside quotes and brackets and not taken by \, _ or *, which consume the
		/// next character; an unclosed quote or bracket runs to the end.
		/// </summary>
		private static List<string> SplitSections(string format)
		{
			List<string> Result = new List<string>();
			int start = 0;
			for (int i = 0; i < format.Length; i++)
			{
				char c = format[i];
				if (c == '"') { int e = format.IndexOf('"', i + 1); i = e < 0 ? format.Length : e; }
				else if (c == '\\' || c == '_' || c == '*') i++;
				else if (c == '[') { int e = format.IndexOf(']', i + 1); i = e < 0 ? format.Length : e; }
				else if (c == ';')
				{
					Result.Add(format.Substring(start, i - start));
					start = i + 1;
				}
			}
			// At least one section is always returned, and a trailing ';' gives a final empty
			// section: "a;b;" gives "a", "b" and "".
			Result.Add(format.Substring(Math.Min(start, format.Length)));
			return Result;
		}

		/// <summary>[&gt;100] and the like at the start of a section, or null.</summary>
		private static string Condition(string section)
		{
			// Walks the leading bracket groups, skipping colours, and returns the first starting
			// with <, > or =: "[Red][>100]0" gives ">100".
			int i = 0;
			while (i < section.Length && section[i] == '[')
			{
				int e = section.IndexOf(']', i);
				if (e < 0) return null;
				string inside = section.Substring(i + 1, e - i - 1);
				if (inside.Length > 0 && "<>=".IndexOf(inside[0]) >= 0) return inside;
				i = e + 1;
			}
			return null;
		}

		private static bool Matches(string condition, double d)
		{
			// The operator is two characters when the second is also one of <>=, so ">=5" splits
			// into ">=" and 5; an unknown pair such as "=>" never matches.
			int n = condition.Length > 1 && "<>=".IndexOf(condition[1]) >= 0 ? 2 : 1;
			double v;
			if (!double.TryParse(condition.Substring(n), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
			switch (condition.Substring(0, n))
			{
				case "<": return d < v;
				case ">": return d > v;
				case "=": return d == v;
				case "<=": return d <= v;
				case ">=": return d >= v;
				case "<>": return d != v;
			}
			return false;
		}

		private static void ChooseSection(List<string> sections, double d, out string section, out bool addMinus)
		{
			addMinus = false;
			// Only the first two sections may hold a condition.
			string c0 = Condition(sections[0]);
			string c1 = sections.Count > 1 ? Condition(sections[1]) : null;
			if (c0 != null || c1 != null)
			{
				// With conditions, the first matching section wins; otherwise the third section,
				// or the second if it has no condition, or the first. For "[>100]0;[<0]0.0" and 50
				// that is the first section.
				if (c0 != null && Matches(c0, d)) { section = sections[0]; return; }
				if (c1 != null && Matches(c1, d) && sections.Count > 1) { section = sections[1]; return; }
				section = sections.Count > 2 ? sections[2] : sections[sections.Count > 1 && c1 == null ? 1 : 0];
				// A negative number shown through the first section has no sign text of its own,
				// so the minus is added back.
				addMinus = d < 0 && section == sections[0];
				return;
			}
			// Without conditions: positives, single sections and zero with two sections use the
			// first; negatives the second; zero with three or more the third.
			if (d > 0 || sections.Count == 1 || (d == 0 && sections.Count == 2)) section = sections[0];
			else if (d < 0) section = sections[1];
			else section = sections[2];
			// Only a single section gets the minus; a negative section writes its own sign.
			addMinus = d < 0 && sections.Count == 1;
		}

		private enum TTokenKind { Literal, Digit, DecimalPoint, Thousands, Percent, Exponent, Slash, Date, Text, General }

		private struct TToken
		{
			internal TTokenKind Kind;
			internal string Text;
			internal TToken(TTokenKind kind, string text) { Kind = kind; Text = text; }
		}

		/// <summary>Splits a section in its tokens; colours and locales in brackets are applied or dropped here.</summary>
		private static List<TToken> Tokenize(string section, ExcelFile workbook, ref Color color)
		{
			List<TToken> Result = new List<TToken>();
			for (int i = 0; i < section.Length; i++)
			{
				char c = section[i];
				// Lower case is used for letter codes, so "YYYY" and "yyyy" are the same.
				char lc = char.ToLowerInvariant(c);
				if (c == '"')
				{
					int e = section.IndexOf('"', i + 1);
					if (e < 0) e = section.Length;
					Result.Add(new TToken(TTokenKind.Literal, section.Substring(i + 1, e - i - 1)));
					i = e;
				}
				else if (c == '\\') { if (i + 1 < section.Length) Result.Add(new TToken(TTokenKind.Literal, section[++i].ToString())); }
				else if (c == '_') { i++; Result.Add(new TToken(TTokenKind.Literal, " ")); }
				else if (c == '*') i++;
				else if (c == '[')
				{
					int e = section.IndexOf(']', i);
					if (e < 0) e = section.Length;
					string inside = section.Substring(i + 1, Math.Max(0, e - i - 1));
					string low = inside.ToLowerInvariant();
					i = e;
					if (low.StartsWith("$"))
					{
						int dash = inside.IndexOf('-');
						// "[$USD-409]" gives "USD": the text between '$' and the first '-';
						// "[$-409]" gives an empty literal.
						Result.Add(new TToken(TTokenKind.Literal, inside.Substring(1, (dash < 0 ? inside.Length : dash) - 1)));
					}
					else if (low.Length > 0 && "hms".IndexOf(low[0]) >= 0 && low.Trim(low[0]).Length == 0) Result.Add(new TToken(TTokenKind.Date, "[" + low + "]"));
					else if (Array.IndexOf(ColorNames, low) >= 0) color = Color.FromName(ColorNames[Array.IndexOf(ColorNames, low)]);
					else if (low.StartsWith("color") && workbook != null)
					{
						int n;
						// [ColorN] reads the workbook palette for N from 1 to 56; other brackets,
						// such as conditions, are dropped.
						if (int.TryParse(low.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= 56) color = workbook.GetColorPalette(n);
					}
				}
				else if (c == '0' || c == '#' || c == '?') Result.Add(new TToken(TTokenKind.Digit, c.ToString()));
				else if (c == '.') Result.Add(new TToken(TTokenKind.DecimalPoint, "."));
				else if (c == ',') Result.Add(new TToken(TTokenKind.Thousands, ","));
				else if (c == '%') Result.Add(new TToken(TTokenKind.Percent, "%"));
				else if (c == '/') Result.Add(new TToken(TTokenKind.Slash, "/"));
				else if (c == '@') Result.Add(new TToken(TTokenKind.Text, "@"));
				else if (lc == 'e' && i + 1 < section.Length && (section[i + 1] == '+' || section[i + 1] == '-'))
				{
					// 'E' followed by + or - is a scientific exponent, kept with its sign as a two
					// character token.
					Result.Add(new TToken(TTokenKind.Exponent, section.Substring(i, 2)));
					i++;
				}
				else if (string.Compare(section, i, "General", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
				{
					Result.Add(new TToken(TTokenKind.General, "General"));
					i += 6;
				}
				else if (string.Compare(section, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
				{
					Result.Add(new TToken(TTokenKind.Date, "AM/PM"));
					i += 4;
				}
				else if (string.Compare(section, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// The original case of A/P is kept because it is printed as written.
					Result.Add(new TToken(TTokenKind.Date, section.Substring(i, 3)));
					i += 2;
				}
				else if ("ymdhs".IndexOf(lc) >= 0 || (lc == 'e' && Result.Exists(t => t.Kind == TTokenKind.Date)))
				{
					// A run of the same letter becomes one token, so "yyyy" or "mmm" keep their
					// length; 'e' is a year only after another date token.
					int e = i;
					while (e < section.Length && char.ToLowerInvariant(section[e]) == lc) e++;
					Result.Add(new TToken(TTokenKind.Date, section.Substring(i, e - i).ToLowerInvariant()));
					i = e - 1;
				}
				else Result.Add(new TToken(TTokenKind.Literal, c.ToString()));
			}
			return Result;
		}

		private static string FormatSection(string section, double d, string text, ExcelFile workbook, bool dates1904, ref Color color)
		{
			// Tokenizing comes first so a colour applies to text values too.
			List<TToken> tokens = Tokenize(section, workbook, ref color);
			StringBuilder Result = new StringBuilder();
			if (text != null)
			{
				// For text, only '@' and literals are written; digit placeholders and the like
				// give nothing.
				foreach (TToken t in tokens) Result.Append(t.Kind == TTokenKind.Text ? text : t.Kind == TTokenKind.Literal ? t.Text : string.Empty);
				return Result.ToString();
			}
			// Any date token makes the whole section a date format.
			if (tokens.Exists(t => t.Kind == TTokenKind.Date)) return FormatDate(tokens, d, dates1904);
			if (!tokens.Exists(t => t.Kind == TTokenKind.Digit))
			{
				foreach (TToken t in tokens)
				{
					// With no digit placeholders, "General" and '@' show the number in General
					// form and other tokens print their text; an empty section shows General.
					if (t.Kind == TTokenKind.General || (t.Kind == TTokenKind.Text)) Result.Append(FormatGeneral(d));
					else if (t.Kind != TTokenKind.Thousands && t.Kind != TTokenKind.DecimalPoint) Result.Append(t.Text);
				}
				return tokens.Count == 0 ? FormatGeneral(d) : Result.ToString();
			}
			if (tokens.Exists(t => t.Kind == TTokenKind.Slash)) return FormatFraction(tokens, d);
			return FormatNumber(tokens, d);
		}

		private static string FormatGeneral(double d)
		{
			double a = Math.Abs(d);
			// Scientific form is used from 1e11 up and below 1e-9.
			if (a != 0 && (a >= 1e11 || a < 1e-9)) return d.ToString("0.#####E+00", CultureInfo.CurrentCulture);
			int intDigits = a < 1 ? 1 : (int)Math.Floor(Math.Log10(a)) + 1;
			// Rounds to about ten significant digits: 1234.56789012 has 4 integer digits, so it is
			// rounded to 6 decimals and shows "1234.56789".
			return Math.Round(d, Math.Max(0, 10 - intDigits)).ToString("0.##########", CultureInfo.CurrentCulture);
		}

		private static string FormatNumber(List<TToken> tokens, double d)
		{
			NumberFormatInfo nfi = CultureInfo.CurrentCulture.NumberFormat;
			int point = tokens.FindIndex(t => t.Kind == TTokenKind.DecimalPoint);
			int exp = tokens.FindIndex(t => t.Kind == TTokenKind.Exponent);
			int intEnd = point >= 0 ? point : exp >= 0 ? exp : tokens.Count;
			// Searches backward over the tokens before intEnd for the last integer placeholder, or
			// -1 when there is none.
			int lastIntDigit = intEnd == 0 ? -1 : tokens.FindLastIndex(intEnd - 1, intEnd, t => t.Kind == TTokenKind.Digit);
			int firstDigit = tokens.FindIndex(t => t.Kind == TTokenKind.Digit);
			bool grouping = false;
			int scale = 0;
			for (int i = 0; i < tokens.Count; i++)
			{
				// Each '%' multiplies by 100.
				if (tokens[i].Kind == TTokenKind.Percent) d *= 100;
				if (tokens[i].Kind != TTokenKind.Thousands) continue;
				bool digitBefore = i > firstDigit && firstDigit >= 0;
				int next = i + 1;
				while (next < tokens.Count && tokens[next].Kind == TTokenKind.Thousands) next++;
				bool digitAfter = next < intEnd && tokens[next].Kind == TTokenKind.Digit;
				// A comma between integer digits turns on grouping; commas after the last integer
				// digit each divide by 1000, so "0,," shows 1234567890 as "1235".
				if (digitBefore && digitAfter) grouping = true;
				else if (digitBefore && i > lastIntDigit) scale++;
			}
			d /= Math.Pow(1000, scale);

			int intPlaces = 0, decPlaces = 0, expPlaces = 0;
			for (int i = 0; i < tokens.Count; i++)
			{
				if (tokens[i].Kind != TTokenKind.Digit) continue;
				if (i < intEnd) intPlaces++;
				else if (exp < 0 || i < exp) decPlaces++;
				else expPlaces++;
			}

			int exponent = 0;
			if (exp >= 0 && d != 0)
			{
				exponent = (int)Math.Floor(Math.Log10(d));
				// With more than one integer placeholder the exponent is rounded down to a
				// multiple of their count: 12345 with "##0.0E+0" gets exponent 3 and mantissa
				// 12.345, giving "12.3E+3".
				if (intPlaces > 1) exponent = (int)Math.Floor((double)exponent / intPlaces) * intPlaces;
				d /= Math.Pow(10, exponent);
				// If rounding would carry into another digit the value shifts once more: 9.99 with
				// "0.0E+0" becomes "1.0E+1".
				if (Math.Round(d, decPlaces) >= Math.Pow(10, Math.Max(1, intPlaces))) { d /= 10; exponent++; }
			}

			// Rounds halves away from zero; the invariant "F" string always uses '.', and the
			// culture separator is written later.
			string digits = Math.Round(d, decPlaces, MidpointRounding.AwayFromZero).ToString("F" + decPlaces.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
			int dot = digits.IndexOf('.');
			string intDigits = dot < 0 ? digits : digits.Substring(0, dot);
			string decDigits = dot < 0 ? string.Empty : digits.Substring(dot + 1);
			// A lone zero counts as no digits so "#.##" shows 0.5 as ".5", while a '0' placeholder
			// still writes its zero.
			if (intDigits == "0") intDigits = string.Empty;

			string[] outTokens = new string[tokens.Count];
			//integer digits, from right to left.
			int pos = intDigits.Length;
			int emitted = 0;
			for (int i = intEnd - 1; i >= 0; i--)
			{
				if (tokens[i].Kind != TTokenKind.Digit) continue;
				StringBuilder sb = new StringBuilder();
				// The leftmost placeholder takes every remaining digit, so "0" shows 12345 in
				// full.
				bool leftmost = i == firstDigit;
				do
				{
					if (pos > 0)
					{
						// A separator goes in before every third emitted digit; zeros from '0'
						// placeholders count, spaces from '?' do not. "#,##0" shows 1234567 as
						// "1,234,567".
						if (grouping && emitted > 0 && emitted % 3 == 0) sb.Insert(0, nfi.NumberGroupSeparator);
						sb.Insert(0, intDigits[--pos]);
						emitted++;
					}
					else if (tokens[i].Text == "0") { sb.Insert(0, '0'); emitted++; }
					else if (tokens[i].Text == "?") sb.Insert(0, ' ');
				}
				while (leftmost && pos > 0);
				outTokens[i] = sb.ToString();
			}

			// Decimal places past the last nonzero digit print only for '0'; '?' prints a space
			// and '#' nothing, so "0.0#" shows 1.5 as "1.5".
			int lastSignificant = decDigits.TrimEnd('0').Length;
			int decIndex = 0;
			for (int i = intEnd; i < tokens.Count && (exp < 0 || i < exp); i++)
			{
				if (tokens[i].Kind != TTokenKind.Digit) continue;
				if (decIndex < lastSignificant || tokens[i].Text == "0") outTokens[i] = decDigits[decIndex].ToString();
				else outTokens[i] = tokens[i].Text == "?" ? " " : string.Empty;
				decIndex++;
			}

			if (exp >= 0)
			{
				// The exponent is zero padded to the number of exponent placeholders, all put in
				// the first one; "0.00E+00" shows 12345 as "1.23E+04".
				string e = Math.Abs(exponent).ToString(new string('0', Math.Max(1, expPlaces)), CultureInfo.InvariantCulture);
				// '+' appears only with "E+"; negative exponents always show '-'.
				outTokens[exp] = "E" + (exponent < 0 ? "-" : tokens[exp].Text[1] == '+' ? "+" : string.Empty);
				int k = 0;
				for (int i = exp + 1; i < tokens.Count; i++)
				{
					if (tokens[i].Kind != TTokenKind.Digit) continue;
					outTokens[i] = k == 0 ? e : string.Empty;
					k++;
				}
			}

			StringBuilder Result = new StringBuilder();
			for (int i = 0; i < tokens.Count; i++)
			{
				// Thousands tokens write nothing; a decimal point with no integer placeholders
				// before it writes the integer digits first, so ".00" shows 12.5 as "12.50".
				if (outTokens[i] != null) Result.Append(outTokens[i]);
				else if (tokens[i].Kind == TTokenKind.DecimalPoint) Result.Append((lastIntDigit < 0 ? intDigits : string.Empty) + nfi.NumberDecimalSeparator);
				else if (tokens[i].Kind == TTokenKind.Literal || tokens[i].Kind == TTokenKind.Percent) Result.Append(tokens[i].Text);
				else if (tokens[i].Kind == TTokenKind.General) Result.Append(FormatGeneral(d));
			}
			return Result.ToString();
		}

		/// <summary>"# ?/?", "?/8", "# ??/100": a whole part (when the format has one), then numerator/denominator.</summary>
		private static string FormatFraction(List<TToken> tokens, double d)
		{
			int slash = tokens.FindIndex(t => t.Kind == TTokenKind.Slash);
			// The numerator placeholders are the digit tokens right before the slash; any digit
			// earlier makes a whole part.
			int numStart = slash;
			while (numStart > 0 && tokens[numStart - 1].Kind == TTokenKind.Digit) numStart--;
			bool hasWhole = tokens.FindIndex(0, numStart, t => t.Kind == TTokenKind.Digit) >= 0;
			StringBuilder denFormat = new StringBuilder();
			int denEnd = slash + 1;
			// Digits written after the slash are literals, so "?/8" gives a fixed denominator of
			// "8" and "??/??" a two digit limit.
			while (denEnd < tokens.Count && (tokens[denEnd].Kind == TTokenKind.Digit || (tokens[denEnd].Kind == TTokenKind.Literal && tokens[denEnd].Text.Length > 0 && char.IsDigit(tokens[denEnd].Text[0]))))
				denFormat.Append(tokens[denEnd++].Text);

			// Without a whole part the fraction holds the whole value: 1.5 with "?/?" gives "3/2".
			double whole = hasWhole ? Math.Floor(d) : 0;
			double frac = d - whole;
			long num, den;
			long fixedDen;
			if (long.TryParse(denFormat.ToString(), out fixedDen) && fixedDen > 0)
			{
				den = fixedDen;
				// A fixed denominator rounds the numerator and doesn't reduce: 0.3 with "# ?/8"
				// gives "2/8".
				num = (long)Math.Round(frac * den);
			}
			else BestFraction(frac, (long)Math.Pow(10, Math.Max(1, denFormat.Length)) - 1, out num, out den);
			// A numerator rounded up to the denominator moves into the whole part: 0.999 with "#
			// ?/8" gives whole 1 and no fraction.
			if (hasWhole && num == den) { whole++; num = 0; }

			StringBuilder Result = new StringBuilder();
			for (int i = 0; i < numStart; i++)
			{
				if (tokens[i].Kind == TTokenKind.Digit)
				{
					// The whole number goes at the last digit placeholder before the numerator;
					// when it is 0 and a fraction follows, it and the literals before it are
					// dropped, so 0.5 with "# ?/?" gives "1/2".
					if (tokens.FindIndex(i + 1, numStart - i - 1, t => t.Kind == TTokenKind.Digit) < 0)
						Result.Append(whole == 0 && num != 0 ? string.Empty : whole.ToString("0", CultureInfo.CurrentCulture));
				}
				else if (tokens[i].Kind == TTokenKind.Literal) Result.Append(whole == 0 && num != 0 ? string.Empty : tokens[i].Text);
			}
			if (num != 0 || !hasWhole)
			{
				// The numerator is padded left and the denominator right to their placeholder
				// widths so fractions line up.
				Result.Append(num.ToString(CultureInfo.InvariantCulture).PadLeft(slash - numStart));
				Result.Append('/');
				Result.Append(den.ToString(CultureInfo.InvariantCulture).PadRight(denFormat.Length));
			}
			// After the denominator only literals are kept.
			for (int i = denEnd; i < tokens.Count; i++) if (tokens[i].Kind == TTokenKind.Literal) Result.Append(tokens[i].Text);
			return Result.ToString();
		}

		private static void BestFraction(double frac, long maxDen, out long num, out long den)
		{
			num = 0;
			den = 1;
			double best = Math.Abs(frac);
			for (long q = 1; q <= maxDen; q++)
			{
				long p = (long)Math.Round(frac * q);
				double err = Math.Abs(frac - (double)p / q);
				// The 1e-12 margin keeps the first, smallest denominator on ties, so 0.5 gives 1/2
				// rather than 2/4; starting from 0/1 means no fraction wins unless it is closer
				// than zero.
				if (err < best - 1e-12)
				{
					best = err;
					num = p;
					den = q;
				}
			}
		}

		private static string FormatDate(List<TToken> tokens, double d, bool dates1904)
		{
			DateTime dt;
			// A value that can't be turned into a date shows as "########".
			if (!FlxDateTime.TryFromOADate(d, dates1904, out dt)) return "########";
			DateTimeFormatInfo dfi = CultureInfo.CurrentCulture.DateTimeFormat;
			// Any AM/PM or A/P token switches hours to a 12 hour clock.
			bool ampm = tokens.Exists(t => t.Kind == TTokenKind.Date && t.Text.IndexOf('/') > 0);
			int fracDigits = 0;
			for (int i = 0; i < tokens.Count; i++)
				if (tokens[i].Kind == TTokenKind.DecimalPoint)
					for (int k = i + 1; k < tokens.Count && tokens[k].Kind == TTokenKind.Digit && tokens[k].Text == "0"; k++) fracDigits++;
			// fracDigits counts '0' placeholders after a decimal point, as in "ss.00"; elapsed
			// time uses the total seconds rounded to that many places.
			double secondsTotal = Math.Round(d * 86400, fracDigits);
			// Milliseconds are rounded to fracDigits, so with none 10:00:59.6 shows as 10:01:00.
			dt = dt.AddMilliseconds(-dt.Millisecond).AddSeconds(Math.Round(dt.Millisecond / 1000.0, fracDigits, MidpointRounding.AwayFromZero));

			StringBuilder Result = new StringBuilder();
			for (int i = 0; i < tokens.Count; i++)
			{
				TToken t = tokens[i];
				if (t.Kind == TTokenKind.DecimalPoint && fracDigits > 0 && i + 1 < tokens.Count && tokens[i + 1].Kind == TTokenKind.Digit)
				{
					// Prints the fraction of the second, e.g. 600 ms with two places gives "60",
					// then skips those placeholders.
					Result.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + (dt.Millisecond / 1000.0).ToString("F" + fracDigits, CultureInfo.InvariantCulture).Substring(2));
					i += fracDigits;
					continue;
				}
				if (t.Kind != TTokenKind.Date)
				{
					// Other digits, '%' and '@' print nothing in a date.
					if (t.Kind == TTokenKind.Literal || t.Kind == TTokenKind.Slash || t.Kind == TTokenKind.Thousands || t.Kind == TTokenKind.DecimalPoint) Result.Append(t.Text);
					continue;
				}
				string s = t.Text;
				switch (s[0])
				{
					case 'y': case 'e':
						// "y" and "yy" give a two digit year; longer runs and 'e' give four
						// digits.
						Result.Append(s.Length <= 2 && s[0] == 'y' ? (dt.Year % 100).ToString("00", CultureInfo.InvariantCulture) : dt.Year.ToString(CultureInfo.InvariantCulture));
						break;
					case 'd':
						Result.Append(s.Length == 1 ? dt.Day.ToString(CultureInfo.InvariantCulture) : s.Length == 2 ? dt.Day.ToString("00", CultureInfo.InvariantCulture)
							: s.Length == 3 ? dfi.GetAbbreviatedDayName(dt.DayOfWeek) : dfi.GetDayName(dt.DayOfWeek));
						break;
					case 'h':
						// Maps hour 0 to 12 and 13 to 1.
						int h = ampm ? (dt.Hour + 11) % 12 + 1 : dt.Hour;
						Result.Append(h.ToString(s.Length > 1 ? "00" : "0", CultureInfo.InvariantCulture));
						break;
					case 's':
						Result.Append(dt.Second.ToString(s.Length > 1 ? "00" : "0", CultureInfo.InvariantCulture));
						break;
					case 'm':
						if (IsMinute(tokens, i)) Result.Append(dt.Minute.ToString(s.Length > 1 ? "00" : "0", CultureInfo.InvariantCulture));
						else Result.Append(s.Length == 1 ? dt.Month.ToString(CultureInfo.InvariantCulture) : s.Length == 2 ? dt.Month.ToString("00", CultureInfo.InvariantCulture)
							: s.Length == 3 ? dfi.GetAbbreviatedMonthName(dt.Month) : s.Length == 5 ? dfi.GetMonthName(dt.Month).Substring(0, 1) : dfi.GetMonthName(dt.Month));
						break;
					case '[':
						// Elapsed tokens are floored and padded to the letter count: 1.5 days is
						// 129600 seconds, so "[h]" shows 36.
						double elapsed = s[1] == 'h' ? Math.Floor(secondsTotal / 3600) : s[1] == 'm' ? Math.Floor(secondsTotal / 60) : Math.Floor(secondsTotal);
						Result.Append(elapsed.ToString(new string('0', s.Length - 2), CultureInfo.InvariantCulture));
						break;
					default:
						string[] parts = s.Split('/');
						string part = dt.Hour < 12 ? parts[0] : parts[1];
						// "AM/PM" prints AM or PM; "A/P" prints its own letter in the case it was
						// written.
						Result.Append(part.Length == 1 ? part : dt.Hour < 12 ? "AM" : "PM");
						break;
				}
			}
			return Result.ToString();
		}

		/// <summary>"m" is minutes right after an hour or right before a second, else a month.</summary>
		private static bool IsMinute(List<TToken> tokens, int index)
		{
			// The nearest date token before decides first: an hour makes "m" minutes, as in
			// "h:mm".
			for (int i = index - 1; i >= 0; i--)
			{
				if (tokens[i].Kind != TTokenKind.Date) continue;
				if (tokens[i].Text[0] == 'h' || tokens[i].Text.StartsWith("[h")) return true;
				break;
			}
			for (int i = index + 1; i < tokens.Count; i++)
			{
				if (tokens[i].Kind != TTokenKind.Date) continue;
				// Otherwise the nearest date token after decides: seconds make it minutes, as in
				// "mm:ss"; anything else, as in "d-mmm", makes it a month.
				return tokens[i].Text[0] == 's' || tokens[i].Text.StartsWith("[s");
			}
			return false;
		}
	}
}
