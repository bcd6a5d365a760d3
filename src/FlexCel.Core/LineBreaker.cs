using System.Text;

namespace FlexCel.Core
{
	/// <summary>
	/// Arabic shaping: with the letters option (8), each Arabic letter becomes its isolated, final, initial or medial presentation form
	/// as it joins its neighbours, and lam followed by alef becomes one ligature.
	/// </summary>
	public class LineBreaker
	{
		public const int LettersShape = 8;
		private const int LettersMask = 0x18;

		// Isolated presentation form (Arabic Presentation Forms-B) and number of forms of U+0621..U+064A; 0 forms: no shaping.
		private static readonly ushort[] IsolatedForm = {
			0xFE80, 0xFE81, 0xFE83, 0xFE85, 0xFE87, 0xFE89, 0xFE8D, 0xFE8F, 0xFE93, 0xFE95, 0xFE99, 0xFE9D, 0xFEA1, 0xFEA5, 0xFEA9, 0xFEAB,
			0xFEAD, 0xFEAF, 0xFEB1, 0xFEB5, 0xFEB9, 0xFEBD, 0xFEC1, 0xFEC5, 0xFEC9, 0xFECD, 0, 0, 0, 0, 0, 0,
			0xFED1, 0xFED5, 0xFED9, 0xFEDD, 0xFEE1, 0xFEE5, 0xFEE9, 0xFEED, 0xFEEF, 0xFEF1 };
		private static readonly byte[] FormCount = {
			1, 2, 2, 2, 2, 4, 2, 4, 2, 4, 4, 4, 4, 4, 2, 2,
			2, 2, 4, 4, 4, 4, 4, 4, 4, 4, 0, 0, 0, 0, 0, 4,
			4, 4, 4, 4, 4, 4, 4, 2, 2, 4 };

		private readonly int Options;

		public LineBreaker(int aOptions)
		{
			Options = aOptions;
		}

		/// <summary>Number of forms of c: 4 joins both sides (tatweel too), 2 only the letter before, 0 or 1 none.</summary>
		private static int Forms(char c)
		{
			if (c < '\u0621' || c > '\u064A') return 0;
			return FormCount[c - 0x0621];
		}

		private static bool IsTransparent(char c)
		{
			return c >= '\u064B' && c <= '\u065F' || c == '\u0670';
		}

		private static int Neighbour(string s, int i, int step)
		{
			for (i += step; i >= 0 && i < s.Length; i += step) if (!IsTransparent(s[i])) return i;
			return -1;
		}

		public string Apply(string text)
		{
			if ((Options & LettersMask) != LettersShape) return text;
			StringBuilder Result = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				int forms = Forms(c);
				if (forms == 0 || c == '\u0640') { Result.Append(c); continue; }

				int prev = Neighbour(text, i, -1), next = Neighbour(text, i, 1);
				bool joinsPrev = forms >= 2 && prev >= 0 && Forms(text[prev]) == 4;
				if (c == '\u0644' && next >= 0 && (text[next] == '\u0622' || text[next] == '\u0623' || text[next] == '\u0625' || text[next] == '\u0627'))
				{
					int lig = text[next] == '\u0622' ? 0xFEF5 : text[next] == '\u0623' ? 0xFEF7 : text[next] == '\u0625' ? 0xFEF9 : 0xFEFB;
					Result.Append((char)(lig + (joinsPrev ? 1 : 0)));
					for (int k = i + 1; k < next; k++) Result.Append(text[k]);
					i = next;
					continue;
				}
				bool joinsNext = forms == 4 && next >= 0 && Forms(text[next]) >= 2;
				int form = joinsPrev && joinsNext ? 3 : joinsPrev ? 1 : joinsNext ? 2 : 0;
				Result.Append((char)(IsolatedForm[c - 0x0621] + form));
			}
			return Result.ToString();
		}
	}
}
