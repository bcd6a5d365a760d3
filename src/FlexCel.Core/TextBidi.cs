/*
 * Classifies each char of one paragraph by bidirectional type and resolves its embedding level in
 * the constructor. It first sets the paragraph level from the first strong char, then applies
 * explicit embeddings and overrides, then the weak, neutral and implicit rules on each run of
 * chars that share a level. ResultTypes starts as a copy of InitialTypes and is changed by
 * overrides and by the run rules, while InitialTypes keeps the types as read. ReverseMapping then
 * reads InitialTypes and ResultLevels to lay out each line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FlexCel.Core
{
	/// <summary>
	/// The Unicode bidirectional algorithm for one paragraph: resolves the embedding level of each char and gives the visual order of the lines.
	/// </summary>
	public class TextBidi
	{
		public const sbyte L = 0, LRE = 1, LRO = 2, R = 3, AL = 4, RLE = 5, RLO = 6, PDF = 7, EN = 8, ES = 9, ET = 10, AN = 11, CS = 12, NSM = 13, BN = 14, B = 15, S = 16, WS = 17, ON = 18;

		private readonly sbyte[] InitialTypes;
		private readonly sbyte[] ResultTypes;
		private readonly byte[] ResultLevels;
		private readonly byte ParagraphLevel;

		public TextBidi(string text)
		{
			int n = text.Length;
			InitialTypes = new sbyte[n];
			for (int i = 0; i < n; i++) InitialTypes[i] = GetBidiType(text[i]);
			ResultTypes = (sbyte[])InitialTypes.Clone();
			ResultLevels = new byte[n];

			// The first L gives level 0 and the first R or AL gives 1; text with no strong char
			// stays at 0. Digits are not strong, so "12 " followed by Hebrew letters gets level 1.
			ParagraphLevel = 0;
			for (int i = 0; i < n; i++)
			{
				sbyte t = InitialTypes[i];
				if (t == L) break;
				if (t == R || t == AL) { ParagraphLevel = 1; break; }
			}

			DetermineExplicitLevels();

			// X9: the explicit codes and boundary neutrals are left out, then get the level of the char before them.
			List<int> kept = new List<int>();
			// kept holds the indices that take part in run resolution; removed chars are handled
			// after all runs are resolved.
			for (int i = 0; i < n; i++) if (!IsRemovedByX9(InitialTypes[i])) kept.Add(i);
			int start = 0;
			while (start < kept.Count)
			{
				byte level = ResultLevels[kept[start]];
				int end = start + 1;
				while (end < kept.Count && ResultLevels[kept[end]] == level) end++;
				byte prevLevel = start == 0 ? ParagraphLevel : ResultLevels[kept[start - 1]];
				byte nextLevel = end == kept.Count ? ParagraphLevel : ResultLevels[kept[end]];
				// The run's start and end types come from the higher of its own level and the
				// neighbor's level, using the paragraph level at the edges. For example, a level 0
				// run after a level 1 run starts as R.
				ResolveRun(kept.GetRange(start, end - start), level, (Math.Max(prevLevel, level) & 1) == 0 ? L : R, (Math.Max(nextLevel, level) & 1) == 0 ? L : R);
				start = end;
			}
			// Removed chars take the level of the char before them, or the paragraph level at
			// index 0. The loop goes forward, so a series of removed chars all carry the same
			// level.
			for (int i = 0; i < n; i++)
				if (IsRemovedByX9(InitialTypes[i])) ResultLevels[i] = i == 0 ? ParagraphLevel : ResultLevels[i - 1];
		}

		private static bool IsRemovedByX9(sbyte t)
		{
			return t == LRE || t == RLE || t == LRO || t == RLO || t == PDF || t == BN;
		}

		/// <summary>Rules X1-X8: embeddings and overrides.</summary>
		private void DetermineExplicitLevels()
		{
			Stack<byte> levels = new Stack<byte>();
			Stack<sbyte> overrides = new Stack<sbyte>();
			byte level = ParagraphLevel;
			sbyte overrideType = ON;
			int overflow = 0;
			for (int i = 0; i < InitialTypes.Length; i++)
			{
				sbyte t = InitialTypes[i];
				if (t == RLE || t == LRE || t == RLO || t == LRO)
				{
					// Gives the next odd or even level. From 0, RLE gives 1 and LRE gives 2; from
					// 1, RLE gives 3 and LRE gives 2.
					byte newLevel = (byte)(t == RLE || t == RLO ? (level + 1) | 1 : (level + 2) & ~1);
					// A push past level 61 is counted as overflow instead, so its matching PDF is
					// absorbed before any real pop happens.
					if (newLevel <= 61 && overflow == 0)
					{
						levels.Push(level); overrides.Push(overrideType);
						level = newLevel;
						overrideType = t == LRO ? L : t == RLO ? R : ON;
					}
					else overflow++;
					ResultLevels[i] = level;
				}
				else if (t == PDF)
				{
					if (overflow > 0) overflow--;
					else if (levels.Count > 0) { level = levels.Pop(); overrideType = overrides.Pop(); }
					ResultLevels[i] = level;
				}
				else if (t == B)
				{
					level = ParagraphLevel; overrideType = ON; overflow = 0; levels.Clear(); overrides.Clear();
					ResultLevels[i] = ParagraphLevel;
				}
				else
				{
					ResultLevels[i] = level;
					// Inside an override the char's type is replaced by L or R, so the run rules
					// treat it as strong.
					if (overrideType != ON) ResultTypes[i] = overrideType;
				}
			}
		}

		/// <summary>Rules W1-W7, N1-N2 and I1-I2 on one run of chars at the same level.</summary>
		private void ResolveRun(List<int> run, byte level, sbyte sos, sbyte eos)
		{
			int n = run.Count;
			sbyte[] t = new sbyte[n];
			for (int i = 0; i < n; i++) t[i] = ResultTypes[run[i]];

			// A mark takes the type of the char before it, or sos at the start. Because t[i-1] has
			// already been set, a series of marks all follow the first.
			for (int i = 0; i < n; i++) if (t[i] == NSM) t[i] = i == 0 ? sos : t[i - 1]; // W1
			sbyte lastStrong = sos;
			// A European number counts as Arabic when the last strong type before it is AL. AL
			// becomes R only after this loop, so the lookback still sees it.
			for (int i = 0; i < n; i++) // W2, W3
			{
				if (t[i] == L || t[i] == R || t[i] == AL) lastStrong = t[i];
				else if (t[i] == EN && lastStrong == AL) t[i] = AN;
			}
			for (int i = 0; i < n; i++) if (t[i] == AL) t[i] = R;
			// A single separator between two numbers of the same kind joins them. The loop skips
			// both ends, since each check needs a neighbor on each side.
			for (int i = 1; i < n - 1; i++) // W4
			{
				if (t[i] == ES && t[i - 1] == EN && t[i + 1] == EN) t[i] = EN;
				else if (t[i] == CS && (t[i - 1] == EN || t[i - 1] == AN) && t[i + 1] == t[i - 1]) t[i] = t[i - 1];
			}
			for (int i = 0; i < n; i++) // W5
			{
				if (t[i] != ET) continue;
				int end = i;
				while (end < n && t[end] == ET) end++;
				// A whole series of terminators becomes EN when a European number touches either
				// end. For example, "$12" turns from ET EN EN into EN EN EN.
				if ((i > 0 && t[i - 1] == EN) || (end < n && t[end] == EN)) for (int k = i; k < end; k++) t[k] = EN;
				i = end - 1;
			}
			for (int i = 0; i < n; i++) if (t[i] == ES || t[i] == ET || t[i] == CS) t[i] = ON; // W6
			lastStrong = sos;
			// European numbers after an L, or at the start of the run when sos is L, become L.
			for (int i = 0; i < n; i++) // W7
			{
				if (t[i] == L || t[i] == R) lastStrong = t[i];
				else if (t[i] == EN && lastStrong == L) t[i] = L;
			}

			sbyte embedding = (level & 1) == 0 ? L : R;
			for (int i = 0; i < n; i++) // N1, N2
			{
				if (!IsNeutral(t[i])) continue;
				int end = i;
				while (end < n && IsNeutral(t[end])) end++;
				sbyte before = i == 0 ? sos : StrongDir(t[i - 1]);
				sbyte after = end == n ? eos : StrongDir(t[end]);
				// Neutrals between two equal directions take that direction; otherwise they take
				// the run's embedding direction. For example, a space between two L letters
				// becomes L.
				sbyte dir = before == after ? before : embedding;
				for (int k = i; k < end; k++) t[k] = dir;
				i = end - 1;
			}

			for (int i = 0; i < n; i++) // I1, I2
			{
				int lv = level;
				// At an even level, R adds 1 and numbers add 2; at an odd level, L and numbers add
				// 1. A digit after an R at level 0 ends up at level 2.
				if ((level & 1) == 0) { if (t[i] == R) lv++; else if (t[i] == AN || t[i] == EN) lv += 2; }
				else if (t[i] == L || t[i] == EN || t[i] == AN) lv++;
				ResultTypes[run[i]] = t[i];
				ResultLevels[run[i]] = (byte)lv;
			}
		}

		private static bool IsNeutral(sbyte t)
		{
			return t == WS || t == ON || t == B || t == S;
		}

		private static sbyte StrongDir(sbyte t)
		{
			return t == L ? L : R; // EN and AN count as R for the neutrals.
		}

		/// <summary>
		/// The visual order of the text broken in lines at the given ends (each the index after the line's last char):
		/// item i is the index in the text of the char shown at place i.
		/// </summary>
		public int[] ReverseMapping(int[] linebreaks)
		{
			// Each break is read in order as the exclusive end of a line. Entries after the last
			// break are not laid out and stay 0.
			int[] Result = new int[InitialTypes.Length];
			int start = 0;
			foreach (int limit in linebreaks)
			{
				byte[] levels = new byte[limit - start];
				Array.Copy(ResultLevels, start, levels, 0, levels.Length);
				for (int i = levels.Length - 1; i >= 0; i--) // L1: trailing whitespace goes to the paragraph level, and so do separators with the whitespace before them.
				{
					sbyte t = InitialTypes[start + i];
					if (t == WS || IsRemovedByX9(t)) levels[i] = ParagraphLevel; else break;
				}
				for (int i = 0; i < levels.Length; i++)
				{
					sbyte t = InitialTypes[start + i];
					if (t != S && t != B) continue;
					levels[i] = ParagraphLevel;
					for (int k = i - 1; k >= 0 && (InitialTypes[start + k] == WS || IsRemovedByX9(InitialTypes[start + k])); k--) levels[k] = ParagraphLevel;
				}

				int[] order = new int[levels.Length];
				for (int i = 0; i < order.Length; i++) order[i] = start + i;
				// With only even levels, lowestOdd stays 63, above any level reached, so the line
				// keeps its logical order.
				byte highest = 0, lowestOdd = 63;
				foreach (byte lv in levels) { if (lv > highest) highest = lv; if ((lv & 1) != 0 && lv < lowestOdd) lowestOdd = lv; }
				// Example: levels 0 1 1 2 first reverse the last char alone at level 2, then
				// indices 1 to 3 at level 1, giving order 0 3 2 1. The levels are reversed
				// alongside order so the two arrays stay aligned.
				for (int lv = highest; lv >= lowestOdd; lv--) // L2
				{
					for (int i = 0; i < levels.Length; i++)
					{
						if (levels[i] < lv) continue;
						int end = i;
						while (end < levels.Length && levels[end] >= lv) end++;
						Array.Reverse(order, i, end - i);
						Array.Reverse(levels, i, end - i);
						i = end;
					}
				}
				Array.Copy(order, 0, Result, start, order.Length);
				start = limit;
			}
			return Result;
		}

		/// <summary>The bidirectional class of a char.</summary>
		public static sbyte GetBidiType(char c)
		{
			switch (c)
			{
				case '\u202A': return LRE;
				case '\u202D': return LRO;
				case '\u202B': return RLE;
				case '\u202E': return RLO;
				case '\u202C': return PDF;
				case '\u200E': return L;
				case '\u200F': return R;
				case '\n': case '\r': case '\u001C': case '\u001D': case '\u001E': case '\u0085': case '\u2029': return B;
				case '\t': case '\u000B': case '\u001F': return S;
				case ' ': case '\u000C': case '\u1680': case '\u2028': case '\u205F': case '\u3000': return WS;
				case '+': case '-': case '\u207A': case '\u207B': case '\uFB29': case '\uFE62': case '\uFE63': case '\uFF0B': case '\uFF0D': return ES;
				case '#': case '$': case '%': case '\u00B0': case '\u00B1': case '\u066A': return ET;
				case ',': case '.': case '/': case ':': case '\u00A0': case '\u060C': case '\u2044': case '\uFE50': case '\uFE52': case '\uFE55': case '\uFF0C': case '\uFF0E': case '\uFF0F': case '\uFF1A': return CS;
			}
			// Digits are tested before the Unicode category, which would class them as L further
			// down. Extended Arabic-Indic digits become EN here, before the AL range that contains
			// them.
			if (c >= '0' && c <= '9' || c == '\u00B2' || c == '\u00B3' || c == '\u00B9' || c >= '\u2070' && c <= '\u2079' || c >= '\u2080' && c <= '\u2089' || c >= '\u06F0' && c <= '\u06F9' || c >= '\uFF10' && c <= '\uFF19') return EN;
			// Arabic-Indic digits become AN before the AL range check, which would otherwise class
			// them as AL.
			if (c >= '\u0660' && c <= '\u0669' || c == '\u066B' || c == '\u066C' || c >= '\u0600' && c <= '\u0605') return AN;
			if (c >= '\u2000' && c <= '\u200A') return WS;
			if (c >= '\u2030' && c <= '\u2034') return ET;

			UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
			if (cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.EnclosingMark) return NSM;
			if (cat == UnicodeCategory.CurrencySymbol) return ET;
			// Control and format chars not matched above become BN; the explicit marks and
			// separators matched earlier keep their own types.
			if (cat == UnicodeCategory.Control || cat == UnicodeCategory.Format) return BN;
			if (c >= '\u0590' && c <= '\u05FF' || c >= '\u07C0' && c <= '\u085F' || c >= '\uFB1D' && c <= '\uFB4F') return R;
			if (c >= '\u0600' && c <= '\u07BF' || c >= '\u08A0' && c <= '\u08FF' || c >= '\uFB50' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFE') return AL;
			switch (cat)
			{
				case UnicodeCategory.UppercaseLetter: case UnicodeCategory.LowercaseLetter: case UnicodeCategory.TitlecaseLetter:
				case UnicodeCategory.ModifierLetter: case UnicodeCategory.OtherLetter: case UnicodeCategory.SpacingCombiningMark:
				case UnicodeCategory.DecimalDigitNumber: case UnicodeCategory.LetterNumber: case UnicodeCategory.PrivateUse:
				case UnicodeCategory.Surrogate:
					// Letters, digits of other scripts, private use chars and lone surrogate
					// halves (chars are classed one at a time) count as L. Anything left is ON.
					return L;
			}
			return ON;
		}
	}
}
