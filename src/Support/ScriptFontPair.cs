/*
 * Pairs a script code with a typeface name, used to fill the theme font tables.
 */
namespace Support
{
	internal struct ScriptFontPair
	{
		internal string Script;
		internal string Typeface;

		internal ScriptFontPair(string aScript, string aTypeface)
		{
			Script = aScript;
			Typeface = aTypeface;
		}
	}
}
