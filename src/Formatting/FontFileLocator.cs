using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Formatting
{
	/// <summary>
	/// Finds the TrueType file of a font in a font folder and its subfolders, by the family and style its name table gives.
	/// </summary>
	internal static class FontFileLocator
	{
		private static readonly Dictionary<string, Dictionary<string, string>> folderCache = new Dictionary<string, Dictionary<string, string>>();

		private static string Key(string family, bool bold, bool italic)
		{
			return family.Replace(" ", string.Empty).ToUpperInvariant() + (bold ? "|B" : "|") + (italic ? "I" : "");
		}

		private static Dictionary<string, string> GetFolderFonts(string folder)
		{
			lock (folderCache)
			{
				Dictionary<string, string> result;
				if (folderCache.TryGetValue(folder, out result)) return result;
				result = new Dictionary<string, string>();
				if (Directory.Exists(folder))
				{
					foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
					{
						string ext = Path.GetExtension(file).ToLowerInvariant();
						if (ext != ".ttf" && ext != ".otf") continue;
						try
						{
							TrueTypeFontFile ttf = new TrueTypeFontFile(File.ReadAllBytes(file), file, false);
							string family = ttf.GetFamilyName();
							if (family == null) continue;
							string key = Key(family, ttf.IsBold, ttf.IsItalic);
							if (!result.ContainsKey(key)) result[key] = file;
						}
						catch (Exception)
						{
							//not a font we can read.
						}
					}
				}
				folderCache[folder] = result;
				return result;
			}
		}

		/// <summary>
		/// The data of the font file, or null when the folder has none for the font. A missing bold or italic face falls
		/// back to the regular one (the writer then fakes the style).
		/// </summary>
		internal static byte[] ReadFontFile(Font font, string folder)
		{
			if (folder == null) return null;
			Dictionary<string, string> fonts = GetFolderFonts(folder);
			string file;
			if (fonts.TryGetValue(Key(font.Name, font.Bold, font.Italic), out file)
				|| fonts.TryGetValue(Key(font.Name, false, false), out file))
			{
				return File.ReadAllBytes(file);
			}
			return null;
		}
	}
}
