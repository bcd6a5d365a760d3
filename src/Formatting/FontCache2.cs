/*
 * Caches parsed TrueType fonts by key. Add gets the raw bytes from ReadFontData, parses them,
 * works out which requested styles the file lacks, and returns the stored EmbeddedFontData for
 * that key or stores a new one. ReadFontData asks the font-data handler first and searches font
 * folders only when that yields nothing, throwing if no bytes are found.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using FlexCel.Pdf;


namespace Formatting
{
	internal sealed class FontCache2 : System.Collections.Generic.Dictionary<string, EmbeddedFontData>
	{
		/// <summary>
		/// Set once Environment.GetFolderPath throws SecurityException. From then on, every call in
		/// the process skips that lookup, because the field is static and shared by all instances.
		/// </summary>
		private static bool systemFolderDenied;
		public EmbeddedFontData Add(Font font, FontEventHandlers fontProvider, bool embedFont, bool unicode, out FontStyle addedStyle)
		{
			byte[] fontFileData = ReadFontData(font, fontProvider);

			TrueTypeFontFile trueType = new TrueTypeFontFile(fontFileData, font.Name, unicode);

			// addedStyle holds the styles the caller asked for that the font file's own flags
			// don't report. For example, bold requested on a file whose flags have no bold gives
			// Bold. It is worked out on every call, even when the cache already holds the entry.
			addedStyle = FontStyle.Regular;
			FontStyle flags = FontFlagConverter.GetStyle(trueType.GetFlags());
			if (font.Italic && (flags & FontStyle.Italic) == 0)
			{
				addedStyle |= FontStyle.Italic;
			}
			if (font.Bold && (flags & FontStyle.Bold) == 0)
			{
				addedStyle |= FontStyle.Bold;
			}

			string key = trueType.GetFontKey();
			// The prefix keeps embedded and non-embedded uses of the same font file in separate
			// entries, since each EmbeddedFontData is built with its own embed flag.
			if (embedFont) key = "1" + key;
			else key = "0" + key;


			EmbeddedFontData fontData;

			if (this.TryGetValue(key, out fontData)) return fontData;
			fontData = new EmbeddedFontData(embedFont, trueType);
			this[key] = fontData;
			return fontData;
		}
		private static byte[] ReadFontData(Font font, FontEventHandlers fontProvider)
		{
			byte[] fontFileData = null;

			if (fontProvider.GetFontDataHandler != null)
			{
				GetFontDataEventArgs fontDataArgs = new GetFontDataEventArgs(font);
				fontProvider.GetFontDataHandler(fontProvider.EventSender, fontDataArgs);
				if (fontDataArgs.Applied)
				{
					fontFileData = fontDataArgs.FontData;
				}
			}

			if (fontFileData == null)
			{
				string systemFontFolder = null;
				try
				{
					if (!systemFolderDenied)
					{
						systemFontFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
					}
				}
				catch (System.Security.SecurityException)
				{
					systemFolderDenied = true;
					systemFontFolder = null;
				}

				bool appendFontFolder = true;

				// The folder handler can replace the folder, including a null one, and can turn
				// off the appending of the font-folder path below.
				if (fontProvider.GetFontFolderHandler != null)
				{
					GetFontFolderEventArgs fontFolderArgs = new GetFontFolderEventArgs(font, systemFontFolder);
					fontProvider.GetFontFolderHandler(fontProvider.EventSender, fontFolderArgs);
					if (fontFolderArgs.Applied)
					{
						systemFontFolder = fontFolderArgs.FontFolder;
					}
					appendFontFolder = fontFolderArgs.AppendFontFolder;
				}

				if (systemFontFolder != null && systemFontFolder.Length > 0)
				{
					if (appendFontFolder)
					{ systemFontFolder = Path.Combine(Path.Combine(systemFontFolder, PdfNames.GetString(TPdfToken.UpDir)), PdfNames.GetString(TPdfToken.FontFolder)); }
				}

				// Reached when no system folder was found and the handler gave none. The Linux
				// font folder is used if it exists; otherwise the font folder beside the executing
				// assembly is used.
				if (systemFontFolder == null || systemFontFolder.Length == 0)
				{
					if (Directory.Exists(PdfNames.GetString(TPdfToken.LinuxFontFolder)))
					{
						systemFontFolder = PdfNames.GetString(TPdfToken.LinuxFontFolder);
					}
					else
					{
						systemFontFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PdfNames.GetString(TPdfToken.FontFolder));
					}
				}

				if (systemFontFolder != null && systemFontFolder.Length > 0 && systemFontFolder[systemFontFolder.Length - 1] != Path.DirectorySeparatorChar)
				{
					systemFontFolder += Path.DirectorySeparatorChar;
				}

				fontFileData = FontFileLocator.ReadFontFile(font, systemFontFolder);
			}

			if (fontFileData == null)
			{
				const PdfErr err = PdfErr.CannotReadFontFile;
				PdfMessages.ThrowException(err, font.Name);
			}
			return fontFileData;
		}
	}
}
