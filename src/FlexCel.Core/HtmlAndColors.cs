using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace FlexCel.Core
{
	/// <summary>
	/// Creates colors the same way on every platform.
	/// </summary>
	public static class ColorFactory
	{
		public static readonly Color Empty = Color.Empty;

		public static Color FromArgb(int argb) { return Color.FromArgb(argb); }
		public static Color FromArgb(int r, int g, int b) { return Color.FromArgb(r, g, b); }
		public static Color FromArgb(int a, int r, int g, int b) { return Color.FromArgb(a, r, g, b); }

		/// <summary>The system color of an Excel system color index (index 0 is the window text), NotSystem when there is none.</summary>
		internal static TSystemColor GetSystemColor(int index)
		{
			switch (index)
			{
				case 0: return TSystemColor.WindowText;
				case 1: return TSystemColor.Window;
				case 25: return TSystemColor.InfoBk;
			}
			return TSystemColor.NotSystem;
		}
	}

	internal static class ColorUtils
	{
		internal static bool IsEmpty(Color c)
		{
			return c.IsEmpty;
		}
	}

	/// <summary>
	/// Colors as html writes them (#rrggbb) and reads them (#rrggbb or a color name).
	/// </summary>
	public static class THtmlColors
	{
		public static string GetColor(Color c)
		{
			// Alpha is dropped; only red, green and blue are written.
			return "#" + c.R.ToString("x2", CultureInfo.InvariantCulture) + c.G.ToString("x2", CultureInfo.InvariantCulture) + c.B.ToString("x2", CultureInfo.InvariantCulture);
		}

		/// <summary>The color of an html color text, Color.Empty when it isn't one.</summary>
		public static Color GetColor(string htmlColor)
		{
			if (htmlColor == null) return Color.Empty;
			string s = htmlColor.Trim();
			if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
			int rgb;
			// Six hex digits parse with an alpha of 0, so the alpha is forced to 255: "#FF0000"
			// gives opaque red. Three-digit forms fall through to the name lookup and give
			// Color.Empty.
			if (s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)) return Color.FromArgb(0xFF, Color.FromArgb(rgb));
			Color named = Color.FromName(s);
			// Color.FromName does not fail on an unknown name, so IsKnownColor is what rejects it.
			return named.IsKnownColor ? named : Color.Empty;
		}
	}

	/// <summary>
	/// Writes plain text as html: markup characters, line breaks and the characters the encoding can't hold become entities.
	/// </summary>
	internal static class THtmlEntities
	{
		internal static string EncodeAsHtml(string text, THtmlVersion htmlVersion, Encoding aEncoding)
		{
			if (string.IsNullOrEmpty(text)) return text;
			StringBuilder sb = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				switch (c)
				{
					case '&': sb.Append("&amp;"); continue;
					case '<': sb.Append("&lt;"); continue;
					case '>': sb.Append("&gt;"); continue;
					case '"': sb.Append("&quot;"); continue;
					// '\r' is dropped and '\n' becomes a break, so "\r\n" gives one break.
					case '\r': continue;
					case '\n': sb.Append(htmlVersion == THtmlVersion.XHTML_10 ? "<br />" : "<br>"); continue;
				}
				// UTF-8 and UTF-16 hold every char. For other encodings, a char that doesn't
				// survive a round trip through the encoding becomes a numeric reference.
				if (c > 127 && aEncoding != null && !(aEncoding is UTF8Encoding) && !(aEncoding is UnicodeEncoding) && aEncoding.GetString(aEncoding.GetBytes(new char[] { c }))[0] != c)
				{
					int code = c;
					// A surrogate pair becomes one code point: U+1F600 is written as &#128512;. A
					// lone surrogate is written as its own value.
					if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) code = char.ConvertToUtf32(c, text[++i]);
					sb.Append("&#").Append(code.ToString(CultureInfo.InvariantCulture)).Append(';');
					continue;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// A tag of an html text: its text without the brackets and the position in the plain text where it was.
	/// </summary>
	internal struct THtmlTag
	{
		/// <summary>
		/// An index into THtmlParsedString.Text, not into the html, so several tags can share one
		/// position.
		/// </summary>
		internal int Position;
		internal string Text;

		internal THtmlTag(int aPosition, string aText)
		{
			Position = aPosition;
			Text = aText;
		}
	}

	/// <summary>
	/// Splits an html text in its plain text (entities decoded) and its tags.
	/// </summary>
	internal class THtmlParsedString
	{
		internal readonly string Text;
		internal readonly THtmlTag[] Tags;

		internal THtmlParsedString(string html)
		{
			StringBuilder sb = new StringBuilder();
			List<THtmlTag> tags = new List<THtmlTag>();
			int i = 0;
			// Null html gives empty Text and no Tags.
			while (html != null && i < html.Length)
			{
				char c = html[i];
				if (c == '<')
				{
					int end = html.IndexOf('>', i + 1);
					// A '<' with no '>' after it is not a tag; the rest of the html is kept as
					// text.
					if (end < 0) { sb.Append(html, i, html.Length - i); break; }
					// The position is the plain text length so far, which places the tag between
					// the decoded chars around it.
					tags.Add(new THtmlTag(sb.Length, html.Substring(i + 1, end - i - 1).Trim()));
					i = end + 1;
					continue;
				}
				if (c == '&')
				{
					// The entity runs to the next ';' however far it is. "a & b; c" tries "& b;",
					// which doesn't decode, so the '&' is kept literally and scanning goes on
					// after it.
					int end = html.IndexOf(';', i + 1);
					if (end > i)
					{
						string decoded = System.Net.WebUtility.HtmlDecode(html.Substring(i, end - i + 1));
						// Accepted only when HtmlDecode changed it: "&amp;" gives "&" (length 1),
						// while an unknown "&foo;" comes back starting with '&' and is left as
						// text.
						if (decoded.Length == 1 || decoded[0] != '&') { sb.Append(decoded); i = end + 1; continue; }
					}
				}
				sb.Append(c);
				i++;
			}
			Text = sb.ToString();
			Tags = tags.ToArray();
		}
	}

	/// <summary>
	/// Fonts of a workbook, by index.
	/// </summary>
	internal interface IFlexCelFontList
	{
		TFlxFont GetFont(int fontIndex);
		int AddFont(TFlxFont font);
	}
}
