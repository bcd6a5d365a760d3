using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace Formatting
{
	/// <summary>
	/// The widths of the glyphs a CID font uses, written as its /DW and /W entries.
	/// </summary>
	internal class GlyphWidthMap
	{
		private readonly SortedDictionary<int, int> widths = new SortedDictionary<int, int>();

		internal void Add(char glyph, float width)
		{
			widths[glyph] = (int)Math.Round(width);
		}

		/// <summary>
		/// The most common width, so /W needs to list only the others.
		/// </summary>
		internal int GetDefaultWidth()
		{
			Dictionary<int, int> counts = new Dictionary<int, int>();
			int result = 1000, best = 0;
			foreach (int w in widths.Values)
			{
				int c;
				counts.TryGetValue(w, out c);
				counts[w] = ++c;
				if (c > best) { best = c; result = w; }
			}
			return result;
		}

		internal string GetWidthsArray()
		{
			int dw = GetDefaultWidth();
			StringBuilder sb = new StringBuilder("[");
			foreach (KeyValuePair<int, int> kv in widths)
			{
				if (kv.Value == dw) continue;
				sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(" [").Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append("] ");
			}
			return sb.Append("]").ToString();
		}
	}

	/// <summary>
	/// Reads the style of a font from the flags of its PDF font descriptor.
	/// </summary>
	internal static class FontFlagConverter
	{
		internal static FontStyle GetStyle(int flags)
		{
			FontStyle result = FontStyle.Regular;
			if ((flags & 64) != 0) result |= FontStyle.Italic;
			if ((flags & 0x40000) != 0) result |= FontStyle.Bold;
			return result;
		}
	}

	/// <summary>
	/// Formats dates as PDF date strings.
	/// </summary>
	internal static class PdfDates
	{
		internal static string FormatDate(DateTime d)
		{
			TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(d);
			string sign = offset < TimeSpan.Zero ? "-" : "+";
			offset = offset.Duration();
			return "(D:" + d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + sign + offset.Hours.ToString("00", CultureInfo.InvariantCulture) + "'" + offset.Minutes.ToString("00", CultureInfo.InvariantCulture) + "')";
		}
	}
}
